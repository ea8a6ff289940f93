// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    /// <summary>The delinquency records of one account (BILLING.ACCOUNTDELINQUENCY).</summary>
    public class AccountDelinquencyCollection : Component, IAccountDelinquencyCollection
    {
        private readonly List<IAccountDelinquency> _items = new List<IAccountDelinquency>();

        public AccountDelinquencyCollection(IAccessUser user) : base(user)
        {
        }

        public int Account { get; set; }

        public Result LoadAccountDelinquencies()
        {
            _items.Clear();
            foreach (DataRow row in Query("SELECT * FROM BILLING.ACCOUNTDELINQUENCY WHERE ACCOUNTKEY = @Key ORDER BY ACCOUNTDELINQUENCYKEY", P("Key", Account)).Rows)
            {
                var record = new AccountDelinquencyRecord(UserInfo);
                record.Fill(row);
                _items.Add(record);
            }
            return Result.Success;
        }

        public IEnumerator<IAccountDelinquency> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
