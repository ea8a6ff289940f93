// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Resources.RateTable
{
    /// <summary>A rate table (RESOURCES_RATETABLE.RATETABLESETUP).</summary>
    public interface IRateTableSetup
    {
        int RateTableSetupKey { get; }
        DateTime EffectiveDate { get; }
    }
}
