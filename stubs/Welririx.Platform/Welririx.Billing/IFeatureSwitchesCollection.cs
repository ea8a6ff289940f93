// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>The feature switches of the billing server.</summary>
    public interface IFeatureSwitchesCollection
    {
        bool IsActivated(BillingFeatureSwitches featureSwitch);
    }
}
