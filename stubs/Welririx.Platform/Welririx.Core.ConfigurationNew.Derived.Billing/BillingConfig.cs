// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.ConfigurationNew.Derived.Billing
{
    /// <summary>The billing settings of the server; its delinquency section has the defaults.</summary>
    public class BillingConfig
    {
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
    }
}
