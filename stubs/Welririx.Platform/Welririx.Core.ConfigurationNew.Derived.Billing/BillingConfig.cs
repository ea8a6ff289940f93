// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Core.ConfigurationNew.Derived.Billing
{
    /// <summary>The billing section of the server configuration.</summary>
    public class BillingConfig
    {
        /// <summary>No rebate section is configured, so the callers use their defaults.</summary>
        public RebatesConfig Rebates { get; set; }
    }
}
