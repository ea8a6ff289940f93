// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.ConfigurationNew.Derived.Billing
{
    /// <summary>
    /// The billing configuration section: its type lists are rows of BILLING.CONFIGTYPE; its
    /// delinquency section has the defaults.
    /// </summary>
    public class BillingConfig
    {
        public BillingConfig()
        {
            Items = new BillingConfigItems();
        }

        public BillingConfig Config { get { return this; } }

        public BillingConfigItems Items { get; private set; }

        public enum DelinquencyBalanceType
        {
            EntryBalance,
            DelinquentBalance
        }

        /// <summary>The delinquency section.</summary>
        public class DelinquencySection
        {
            public bool CanAutoDecrementResolveHolds { get; set; } = true;
            public DelinquencyBalanceType BalanceType { get; set; } = DelinquencyBalanceType.EntryBalance;
        }

        public DelinquencySection Delinquency { get; set; } = new DelinquencySection();

        /// <summary>No rebate section is configured, so the callers use their defaults.</summary>
        public RebatesConfig Rebates { get; set; }
    }
}
