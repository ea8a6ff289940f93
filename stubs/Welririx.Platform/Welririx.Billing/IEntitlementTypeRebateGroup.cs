// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>A rebate group of an entitlement type.</summary>
    public interface IEntitlementTypeRebateGroup
    {
        string RebateGroup { get; }
        IEntitlementType EntitlementType { get; }
    }
}
