// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Which service dates a bill type includes.</summary>
    public enum IncludeServiceDates
    {
        None = 0,
        Start = 1,
        Stop = 2
    }
}
