// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>A trade-waste field.</summary>
    public interface ITradeWasteField
    {
        ITradeWasteType TradeWasteType { get; }
        double FlatCharge { get; }
    }
}
