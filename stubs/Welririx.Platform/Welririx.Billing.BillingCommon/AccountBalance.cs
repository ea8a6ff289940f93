// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>
    /// An account's balances as of a date, from its account transactions (BILLING.ACCTTRAN): on
    /// the unpaid line items of its unpaid bills, or, for a bill, the account's balance.
    /// </summary>
    public class AccountBalance
    {
        private readonly IAccessUser _user;
        private readonly DateTime _asOf;

        public AccountBalance(IAccessUser user, DateTime asOf)
        {
            _user = user;
            _asOf = asOf;
        }

        public IAccessUser User { get { return _user; } }
        public DateTime AsOfDate { get { return _asOf; } }

        /// <summary>What the account owes on bills of the bill type that were delinquent on the date.</summary>
        public decimal GetDelinquentBalance(int accountKey, int billTypeKey)
        {
            return Converter.ConvertToDecimal(_user.GetProvider().Scalar(
                "SELECT NVL(SUM(AT.TRANAMT), 0) FROM BILLING.BILL B INNER JOIN BILLING.LINEITEM LI ON LI.BILLKEY = B.BILLKEY " +
                "INNER JOIN BILLING.ACCTTRAN AT ON AT.LINEITEMKEY = LI.LINEITEMKEY " +
                "WHERE B.ACCOUNTKEY = @AccountKey AND B.BILLTYPEKEY = @BillTypeKey AND UPPER(B.PAIDSTAT) = 'N' AND UPPER(LI.PAIDSTAT) = 'N' AND B.DELINQUENTDATE <= @AsOf",
                new[] { new DBParameter("AccountKey", accountKey), new DBParameter("BillTypeKey", billTypeKey), new DBParameter("AsOf", _asOf) }));
        }

        /// <summary>
        /// A scalar subquery of the collections balance of the account in the outer column: the
        /// transactions up to @TranDate on the unpaid line items of bills past due at @PastDueDate
        /// that no unresolved collections or lien holds, together with the given line items.
        /// </summary>
        public string FetchCollectionsBalanceQueryIncludingPendingLineItems(string accountKeyColumn, IList<long> lineItemKeys)
        {
            string listed = lineItemKeys == null || lineItemKeys.Count == 0 ? "" :
                " OR LI.LINEITEMKEY IN (" + string.Join(",", lineItemKeys.Select(k => k.ToString())) + ")";
            return BalanceQuery(accountKeyColumn,
                "((B.DUEDATE <= @PastDueDate AND NOT EXISTS (SELECT 1 FROM BILLING.LINEITEMPENDINGSTATE LIPendingState " +
                "WHERE LIPendingState.LINEITEMKEY = LI.LINEITEMKEY AND UPPER(LIPendingState.RESOLVEDFLAG) = 'N'))" + listed + ")");
        }

        /// <summary>
        /// A scalar subquery of the balance of the account in the outer column on the line items
        /// that unresolved pending states (alias LIPendingState) hold, narrowed by the criteria.
        /// </summary>
        public string FetchCollectionsBalanceQueryIncludingPendingLineItems(string accountKeyColumn, string pendingStateCriteria)
        {
            return BalanceQuery(accountKeyColumn,
                "EXISTS (SELECT 1 FROM BILLING.LINEITEMPENDINGSTATE LIPendingState WHERE LIPendingState.LINEITEMKEY = LI.LINEITEMKEY " +
                "AND UPPER(LIPendingState.RESOLVEDFLAG) = 'N' " + pendingStateCriteria + ")");
        }

        private static string BalanceQuery(string accountKeyColumn, string lineItemCondition)
        {
            return "SELECT NVL(SUM(AT.TRANAMT), 0) FROM BILLING.BILL B INNER JOIN BILLING.LINEITEM LI ON LI.BILLKEY = B.BILLKEY " +
                   "INNER JOIN BILLING.ACCTTRAN AT ON AT.LINEITEMKEY = LI.LINEITEMKEY " +
                   "WHERE B.ACCOUNTKEY = " + accountKeyColumn + " AND UPPER(B.PAIDSTAT) = 'N' AND UPPER(LI.PAIDSTAT) = 'N' AND AT.TRANDATE <= @TranDate AND " + lineItemCondition;
        }

        /// <summary>What is still owed on the account's bills of the bill type that were delinquent on the date.</summary>
        public decimal GetPastDueBalance(int accountKey, int billTypeKey)
        {
            return Converter.ConvertToDecimal(_user.GetProvider().Scalar(
                "SELECT SUM(T.TRANAMT) FROM BILLING.ACCTTRAN T INNER JOIN BILLING.LINEITEM L ON L.LINEITEMKEY = T.LINEITEMKEY " +
                "INNER JOIN BILLING.BILL B ON B.BILLKEY = L.BILLKEY WHERE B.ACCOUNTKEY = @AccountKey AND B.BILLTYPEKEY = @BillTypeKey AND B.DELINQUENTDATE <= @OnDate",
                new[] { new DBParameter("AccountKey", accountKey), new DBParameter("BillTypeKey", billTypeKey), new DBParameter("OnDate", _asOf) }));
        }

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
