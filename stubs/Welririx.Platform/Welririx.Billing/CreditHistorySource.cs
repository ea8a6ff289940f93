// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>Where a credit-history entry comes from.</summary>
    public enum CreditHistorySource
    {
        DelinquencyWaterBillingRun = 1,
        DelinquencySewerBillingRun = 2
    }
}
