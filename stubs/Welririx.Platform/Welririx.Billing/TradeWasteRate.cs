// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>How trade waste is rated.</summary>
    public enum TradeWasteRate
    {
        None = 0,
        GroupRate = 1,
        Sample = 2,
        Dynamic = 3
    }
}
