// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>The average annual consumption setup of an account.</summary>
    public interface IAvgAnnualConsumptionSetup
    {
        double DiscountPercentage { get; }
    }
}
