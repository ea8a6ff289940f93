// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>The type of a line item setup (BILLING.LINEITEMSETUP.TYPEINDICATOR, stored as its number).</summary>
    public enum LineItemSetupTypeIndicator
    {
        Charge = 1,
        Income = 2,
        OneTime = 3,
        Penalty = 4
    }
}
