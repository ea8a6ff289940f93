// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>A billing cycle, by code.</summary>
    public class BillingCycle : Component, IBillingCycle
    {
        public BillingCycle(IAccessUser user) : base(user)
        {
        }

        public string Code { get; set; } = string.Empty;
    }
}
