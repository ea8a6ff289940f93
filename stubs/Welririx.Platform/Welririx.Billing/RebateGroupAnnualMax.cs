// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Annual maximum period of a rebate group (REBATEGROUP.REBATEANNUALMAXOPTION); no option stored is no annual maximum.</summary>
    public enum RebateGroupAnnualMax
    {
        NoAnnualMaximum = 1,
        None = NoAnnualMaximum,
        CalendarYear = 2,
        FiscalYear = 3
    }
}
