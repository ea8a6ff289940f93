// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Service-based option of a line-item setup (LINEITEMSETUP.SRVBASEDOPTIONINDICATOR; 1 is the fixed charge in advance).</summary>
    public enum LineItemSetupSrvBasedOption
    {
        None = 0,
        MeterABO = 6,
        Consumption = 2,
        Percentage = 3,
        Quantity = 4,
        TradeWaste = 5,
        FixedCharge = 1,
        Stormwater = 7,
        ByUsage = 8,
        ConsumptionBased = 9
    }
}
