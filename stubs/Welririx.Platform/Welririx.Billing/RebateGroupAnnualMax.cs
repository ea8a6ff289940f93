// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Annual maximum period of a rebate group.</summary>
    public enum RebateGroupAnnualMax
    {
        None = 0,
        NoAnnualMaximum = 1,
        CalendarYear = 2,
        FiscalYear = 3
    }
}
