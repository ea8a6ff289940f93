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
    /// <summary>A collection of account services, filled by Add.</summary>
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

        public Result Load(DBOperativeCollection criteria)
        {
            throw new NotSupportedException("Account services are not part of the stand-in");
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
