// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing.BillingCommon
{
    /// <summary>Business, calendar or free days, stored as one character.</summary>
    public enum CalculateDaysType_CBF
    {
        Calendar = 'C',
        Business = 'B',
        Free = 'F'
    }
}
