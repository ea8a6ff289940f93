// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>One-off option of a line-item setup (LINEITEMSETUP.ONEOFFOPTIONINDICATOR, stored as its number).</summary>
    public enum LineItemSetupOneOffOption
    {
        None = 0,
        AccountStatus = 1,
        Credit = 2,
        Cumulative = 3,
        Discount = 4,
        IncludeIfNotProcessed = 5,
        Settlement = 6,
        Surcharge = 7,
        Wash = 8,
        OneTimeAmount = 9
    }
}
