// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Resources.RateTable;

namespace Welririx.Platform.Components
{
    /// <summary>A rate table of a line-item setup (RESOURCES_RATETABLE.RATETABLESETUP).</summary>
    public class RateTableSetup : IRateTableSetup
    {
        public RateTableSetup(int key, DateTime effectiveDate)
        {
            RateTableSetupKey = key;
            EffectiveDate = effectiveDate;
        }

        public int RateTableSetupKey { get; private set; }
        public DateTime EffectiveDate { get; private set; }
    }
}
