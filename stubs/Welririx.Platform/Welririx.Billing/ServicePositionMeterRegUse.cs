// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Which register of a meter a service position reads, stored as one character.</summary>
    public enum ServicePositionMeterRegUse
    {
        Primary = 80,
        Totalizer = 84
    }
}
