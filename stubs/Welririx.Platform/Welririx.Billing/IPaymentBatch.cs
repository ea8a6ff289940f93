// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;

namespace Welririx.Billing
{
    /// <summary>A payment batch (BILLING.PAYBATCH).</summary>
    public interface IPaymentBatch : IPaymentBatchBase
    {
        int BatchKey { get; set; }
        string AutoGeneratePrefix { get; set; }
        Result Add();
    }
}
