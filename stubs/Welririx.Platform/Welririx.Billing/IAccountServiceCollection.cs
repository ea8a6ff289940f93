// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Resources.RateTable;

namespace Welririx.Billing
{
    /// <summary>A collection of account services.</summary>
    public interface IAccountServiceCollection : IEnumerable<IAccountService>, IComponent
    {
        int MaxRecords { get; set; }
        void Add(IAccountService accountService);
        Result Load(DBOperativeCollection criteria);
    }
}
