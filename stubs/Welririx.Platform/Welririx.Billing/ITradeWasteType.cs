// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>A trade-waste type.</summary>
    public interface ITradeWasteType
    {
        string Code { get; }
        double MinimumReading { get; }
    }
}
