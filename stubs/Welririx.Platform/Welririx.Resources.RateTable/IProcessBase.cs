// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Resources.RateTable
{
    /// <summary>The period a rate calculation covers.</summary>
    public interface IProcessBase
    {
        DateTime EffectivePeriodBegin { get; }
        DateTime EffectivePeriodEnd { get; }
        void GetRateUsageComparisonDays(out DateTime ratePeriodStart, out DateTime ratePeriodEnd);
    }
}
