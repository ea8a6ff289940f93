// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing.BillingCommon
{
    /// <summary>Business or calendar days, stored as one character.</summary>
    public enum CalculateDaysType_CB
    {
        Calendar = 'C',
        Business = 'B'
    }
}
