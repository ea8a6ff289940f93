// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Billing
{
    /// <summary>The bill type of a bill run (BILLING.BILLTYPE).</summary>
    public interface IBillRunBillType : IBillTypeBase
    {
        TrackReadingsBilledBy ReadingsTracked { get; }
        int CorrespondenceProcessSetup { get; }
        DateTime EffectiveDate { get; }
    }
}
