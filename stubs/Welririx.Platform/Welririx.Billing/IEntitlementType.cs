// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>An entitlement type (BILLING.ENTITLEMENTTYPE).</summary>
    public interface IEntitlementType : IComponent
    {
        int EntitlementTypeKey { get; set; }
        IEnumerable<IEntitlementTypeRebateGroup> EntitlementTypeRebateGroups { get; }
        Result LoadByKey();
    }
}
