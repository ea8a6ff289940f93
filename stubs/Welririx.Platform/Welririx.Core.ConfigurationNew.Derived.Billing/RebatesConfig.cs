// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Core.ConfigurationNew.Derived.Billing
{
    /// <summary>The rebate settings of the billing configuration.</summary>
    public class RebatesConfig
    {
        public bool ProrateByBillingPeriodOnly { get; set; }
        public bool ProrateAnnnualMaxMethod { get; set; }
        public bool DoNotExceedAnnualMaxForProrateMethod { get; set; }
    }
}
