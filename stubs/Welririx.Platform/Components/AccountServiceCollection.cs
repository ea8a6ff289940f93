// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    /// <summary>A collection of account services (BILLING.ACCOUNTSERVICE), loaded by criteria or filled by Add.</summary>
    public class AccountServiceCollection : Component, IAccountServiceCollection
    {
        private readonly List<IAccountService> _services = new List<IAccountService>();

        public AccountServiceCollection(IAccessUser user) : base(user)
        {
        }

        public int MaxRecords { get; set; }

        public void Add(IAccountService accountService)
        {
            _services.Add(accountService);
        }

        /// <summary>Loads the services that the criteria select, with their options.</summary>
        public Result Load(DBOperativeCollection criteria)
        {
            string sql;
            var select = new DBOperativeCollection { new IDOperativeByCommonID("Billing", "AccountService.AccountServiceKey") };
            var result = CStmtHandler.GetInstance().GenerateSQL(select, criteria, null, out sql);
            if (result.HasFailed)
                return result;
            return Fill("S.ACCOUNTSERVICEKEY IN (" + sql + ")");
        }

        /// <summary>Loads the service of the key.</summary>
        public Result LoadByKey(int accountServiceKey)
        {
            return Fill("S.ACCOUNTSERVICEKEY = @Key", P("Key", accountServiceKey));
        }

        /// <summary>Loads the services of the account.</summary>
        public Result LoadForAccount(int accountKey)
        {
            return Fill("S.ACCOUNTKEY = @Key", P("Key", accountKey));
        }

        private Result Fill(string condition, params DBParameter[] parameters)
        {
            _services.Clear();
            string sql = "SELECT S.ACCOUNTSERVICEKEY, S.STOPDTTM, S.SERVICEOPTIONSKEY, O.FIXEDCHGINADVANCEFLAG, O.TRADEWASTERATE FROM BILLING.ACCOUNTSERVICE S " +
                  "LEFT JOIN BILLING.SERVICEOPTIONS O ON O.SERVICEOPTIONSKEY = S.SERVICEOPTIONSKEY WHERE " + condition + " ORDER BY S.ACCOUNTSERVICEKEY";
            if (MaxRecords > 0)
                sql += " LIMIT " + MaxRecords;
            foreach (System.Data.DataRow row in Query(sql, parameters).Rows)
            {
                var service = new AccountService(UserInfo);
                service.Fill(row);
                _services.Add(service);
            }
            return Result.Success;
        }

        public IEnumerator<IAccountService> GetEnumerator()
        {
            return _services.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
