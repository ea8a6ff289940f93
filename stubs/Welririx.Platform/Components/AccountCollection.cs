// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    public class AccountCollection : Component, IAccountCollection
    {
        private readonly List<IAccount> _accounts = new List<IAccount>();

        public AccountCollection(IAccessUser user) : base(user)
        {
        }

        public int MaxRecords { get; set; }
        public int Count { get { return _accounts.Count; } }

        public Result Load(DBOperativeCollection criteria)
        {
            _accounts.Clear();
            string sql;
            var select = new DBOperativeCollection { new IDOperativeByCommonID("Billing", "Account.AccountKey"), new IDOperativeByCommonID("Billing", "Account.AccountNumber"),
                new IDOperativeByCommonID("Billing", "Account.AccountStatus"), new IDOperativeByCommonID("Billing", "Account.DoNotSendBills"), new IDOperativeByCommonID("Billing", "Account.FinalBillFlag") };
            var result = CStmtHandler.GetInstance().GenerateSQL(select, criteria, null, out sql);
            if (result.HasFailed)
                return result;
            sql += " ORDER BY account.accountkey";
            if (MaxRecords > 0)
                sql += " LIMIT " + MaxRecords;
            foreach (DataRow row in Query(sql).Rows)
            {
                var account = new Account(UserInfo);
                account.Fill(row);
                _accounts.Add(account);
            }
            return Result.Success;
        }

        /// <summary>Turns the credit flag off for the accounts, commitNumber accounts a statement.</summary>
        public Result BatchUpdateCreditFlag(List<int> accountKeys, int commitNumber)
        {
            int size = commitNumber > 0 ? commitNumber : Math.Max(1, accountKeys.Count);
            try
            {
                for (int i = 0; i < accountKeys.Count; i += size)
                {
                    var page = accountKeys.Skip(i).Take(size).ToList();
                    var parameters = page.Select((key, n) => P("Key" + n, key)).ToArray();
                    Execute("UPDATE BILLING.ACCOUNT SET CREDITFLAG = 'N' WHERE ACCOUNTKEY IN (" + string.Join(",", parameters.Select(p => "@" + p.Name)) + ")", parameters);
                }
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "Credit flags not updated", e);
            }
        }

        public IEnumerator<IAccount> GetEnumerator()
        {
            return _accounts.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
