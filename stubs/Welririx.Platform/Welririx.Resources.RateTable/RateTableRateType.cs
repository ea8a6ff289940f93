// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Resources.RateTable
{
    /// <summary>The rate type of a rate-table node.</summary>
    public enum RateTableRateType
    {
        None = 0,
        METERED_RG = 1,
        METERED_RG_ACTUAL = 2
    }
}
