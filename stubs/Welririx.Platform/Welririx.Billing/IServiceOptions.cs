// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>The options of an account service.</summary>
    public interface IServiceOptions
    {
        int ServiceOptionsKey { get; }
        bool IsFixedChargeInAdvance { get; }
        TradeWasteRate TradeWasteRate { get; }
    }
}
