// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>Balances of an account on a date, from its account transactions.</summary>
    public class AccountBalance
    {
        private readonly IAccessUser _user;
        private readonly DateTime _date;

        public AccountBalance(IAccessUser user, DateTime date)
        {
            _user = user;
            _date = date;
        }

        /// <summary>What is still owed on the account's bills of the bill type that were delinquent on the date.</summary>
        public decimal GetPastDueBalance(int accountKey, int billTypeKey)
        {
            return Converter.ConvertToDecimal(_user.GetProvider().Scalar(
                "SELECT SUM(T.TRANAMT) FROM BILLING.ACCTTRAN T INNER JOIN BILLING.LINEITEM L ON L.LINEITEMKEY = T.LINEITEMKEY " +
                "INNER JOIN BILLING.BILL B ON B.BILLKEY = L.BILLKEY WHERE B.ACCOUNTKEY = @AccountKey AND B.BILLTYPEKEY = @BillTypeKey AND B.DELINQUENTDATE <= @OnDate",
                new[] { new DBParameter("AccountKey", accountKey), new DBParameter("BillTypeKey", billTypeKey), new DBParameter("OnDate", _date) }));
        }
    }
}
