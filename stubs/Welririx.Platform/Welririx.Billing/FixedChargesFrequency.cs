// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Frequency of a fixed charge, stored as one character.</summary>
    public enum FixedChargesFrequency
    {
        A = 65,
        M = 77,
        Q = 81,
        R = 82,
        S = 83,
        T = 84
    }
}
