// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>
    /// Account balances as of a date. A bill's balance is the balance of its account: the sum of
    /// the account's transactions (BILLING.ACCTTRAN.TRANAMT) up to that date.
    /// </summary>
    public class AccountBalance
    {
        public AccountBalance(IAccessUser user, DateTime asOfDate)
        {
            User = user;
            AsOfDate = asOfDate;
        }

        public IAccessUser User { get; private set; }
        public DateTime AsOfDate { get; private set; }

        /// <summary>
        /// The statements that set the balance of the posted bills of one batch of a bill run,
        /// for the given bill types.
        /// </summary>
        public DBStmtAndAll[] FetchUpdateBillBalanceQueries(DateTime asOfDate, IEnumerable<int> billTypeKeys, int batchIdentifier, int billRunKey)
        {
            var keys = billTypeKeys.Distinct().ToList();
            var statement = new DBStmtAndAll(
                "UPDATE BILLING.BILL SET BALANCE = (SELECT NVL(SUM(T.TRANAMT), 0) FROM BILLING.ACCTTRAN T " +
                "WHERE T.ACCOUNTKEY = BILL.ACCOUNTKEY AND T.TRANDATE <= @AsOfDate), ACCTBALCALCFLAG = 'Y' " +
                "WHERE BILLRUNKEY = @BillRunKey AND BATCHIDENTIFIER = @BatchIdentifier AND POSTEDFLAG = 'Y' AND BILLTYPEKEY IN (" +
                string.Join(", ", keys.Select((k, i) => "@BillType" + i)) + ")");
            statement.Parameters.Add(new DBParameter("@AsOfDate", asOfDate, DbType.DateTime));
            statement.Parameters.Add(new DBParameter("@BillRunKey", billRunKey, DbType.Int32));
            statement.Parameters.Add(new DBParameter("@BatchIdentifier", batchIdentifier, DbType.Int32));
            for (int i = 0; i < keys.Count; i++)
                statement.Parameters.Add(new DBParameter("@BillType" + i, keys[i], DbType.Int32));
            return keys.Count == 0 ? new DBStmtAndAll[0] : new[] { statement };
        }
    }
}
