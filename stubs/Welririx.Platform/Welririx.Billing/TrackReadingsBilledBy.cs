// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>How billed meter readings are tracked.</summary>
    public enum TrackReadingsBilledBy
    {
        Account = 1,
        BillType = 2
    }
}
