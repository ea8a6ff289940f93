// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;

namespace Welririx.Platform.Components
{
    /// <summary>A trade-waste field (BILLING.TRADEWASTEFIELD) with its waste type (BILLING.TRADEWASTETYPE).</summary>
    public class TradeWasteField : ITradeWasteField
    {
        public TradeWasteField(double flatCharge, string code, double minimumReading)
        {
            FlatCharge = flatCharge;
            TradeWasteType = new WasteType { Code = code, MinimumReading = minimumReading };
        }

        public ITradeWasteType TradeWasteType { get; private set; }
        public double FlatCharge { get; private set; }

        private class WasteType : ITradeWasteType
        {
            public string Code { get; set; }
            public double MinimumReading { get; set; }
        }
    }
}
