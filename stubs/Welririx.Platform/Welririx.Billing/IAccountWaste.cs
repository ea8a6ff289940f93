// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>A waste of an account trade waste.</summary>
    public interface IAccountWaste
    {
        double Net { get; }
        ITradeWasteField TradeWasteField { get; }
    }
}
