// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.ConfigurationNew.Derived.Billing;

namespace Welririx.Core
{
    /// <summary>The server's configuration sections by name (the billing section is read from BILLING.CONFIGTYPE).</summary>
    public class ConfigContext
    {
        public object GetConfig(string sectionName)
        {
            if (sectionName == "Billing")
                return new BillingConfig();
            return null;
        }
    }
}
