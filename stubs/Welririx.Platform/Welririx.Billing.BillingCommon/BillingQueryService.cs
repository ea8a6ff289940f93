// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core.Data;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>The billing server's own queries and procedure names.</summary>
    public class BillingQueryService
    {
        private const string BudgetBillingNotHere = "Budget billing queries are not part of the stand-in";

        public BillingQueryService(CDBProvider provider)
        {
            Provider = provider;
        }

        public CDBProvider Provider { get; private set; }

        /// <summary>The procedure that opens a bill run (db/schema.sql).</summary>
        public string BillRunStart { get { return "BILLING.BILLRUNSTART"; } }

        /// <summary>The procedure that closes a bill run (db/schema.sql).</summary>
        public string BillRunEnd { get { return "BILLING.BILLRUNEND"; } }

        public string IsReadingForDifferentLocation { get { throw new NotSupportedException("Meter readings are not part of the stand-in"); } }

        public string ActiveSettlementSchedulesForAccounts(string planKeys)
        {
            throw new NotSupportedException(BudgetBillingNotHere);
        }

        public string BudgetBillingPlansForAccounts(int billTypeKey, string accountKeys)
        {
            throw new NotSupportedException(BudgetBillingNotHere);
        }

        public string SettlementActivitiesQuery(string accountKeys)
        {
            throw new NotSupportedException(BudgetBillingNotHere);
        }

        public string GetBudgetedAmountQuery(ref DBParameterCollection parameters)
        {
            throw new NotSupportedException(BudgetBillingNotHere);
        }

        public string InsertSettlementTransactions { get { throw new NotSupportedException(BudgetBillingNotHere); } }

        public string UpdateSettlementSchedulesLineItemKey { get { throw new NotSupportedException(BudgetBillingNotHere); } }

        public string UpdateCumulativeVarianceForBillRun { get { throw new NotSupportedException(BudgetBillingNotHere); } }
    }
}
