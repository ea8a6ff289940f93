// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.ConfigurationNew.Derived.Billing;

namespace Welririx.Core
{
    /// <summary>The server's configuration sections by name.</summary>
    public class ConfigContext
    {
        private readonly BillingConfig _billing = new BillingConfig();

        /// <summary>The section of that name, or null.</summary>
        public object GetConfig(string name)
        {
            return name == "Billing" ? _billing : null;
        }
    }
}
