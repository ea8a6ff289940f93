// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Resources.RateTable
{
    /// <summary>How a rate change inside a billing period is handled.</summary>
    public enum RateChangeAlgorithm
    {
        MostRecentRate = 1,
        ProrateUsageThenRate = 2,
        RCIPeriodProrate = 3,
        RCIPolicyProrate = 4
    }
}
