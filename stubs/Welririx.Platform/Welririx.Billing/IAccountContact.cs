// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>An account contact (BILLING.ACCTCNTC).</summary>
    public interface IAccountContact : IComponent
    {
        int AccountContactKey { get; set; }
        Result LoadByKey();
    }
}
