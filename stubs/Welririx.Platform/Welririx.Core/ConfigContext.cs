// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.ConfigurationNew.Derived.Billing;

namespace Welririx.Core
{
    /// <summary>The configuration sections of the server.</summary>
    public class ConfigContext
    {
        /// <summary>The section of that name: Billing (with no rebate settings); null for any other.</summary>
        public object GetConfig(string section)
        {
            return section == "Billing" ? new BillingConfig() : null;
        }
    }
}
