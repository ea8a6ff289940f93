// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>How a one-off line item setup charges (BILLING.LINEITEMSETUP.ONEOFFOPTIONINDICATOR, stored as its number).</summary>
    public enum LineItemSetupOneOffOption
    {
        None = 0,
        OneTimeAmount = 1
    }
}
