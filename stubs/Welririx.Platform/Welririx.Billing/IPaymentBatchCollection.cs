// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>The payment batches that are open for posting (BILLING.PAYBATCH), as IPaymentBatch items.</summary>
    public interface IPaymentBatchCollection : IComponent
    {
        int Count { get; }
        object this[int index] { get; }
        void Remove(object batch);
        Result Load();
    }
}
