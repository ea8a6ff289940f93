// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;

namespace Welririx.Platform.Components
{
    /// <summary>A rebate group of an entitlement type (a row of BILLING.ENTITLEMENTTYPEREBATEGROUP).</summary>
    public class EntitlementTypeRebateGroup : IEntitlementTypeRebateGroup
    {
        public EntitlementTypeRebateGroup(string rebateGroup, IEntitlementType entitlementType)
        {
            RebateGroup = rebateGroup;
            EntitlementType = entitlementType;
        }

        public string RebateGroup { get; private set; }

        public IEntitlementType EntitlementType { get; private set; }
    }
}
