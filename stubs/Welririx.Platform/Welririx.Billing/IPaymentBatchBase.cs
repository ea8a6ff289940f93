// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>The header fields of a payment batch (BILLING.PAYBATCH).</summary>
    public interface IPaymentBatchBase : IComponent
    {
        bool IsAutoPost { get; set; }
        IPayBatchSource Source { get; }
        IDirectDebitRun DirectDebitRun { get; }
        DateTime FromDateTime { get; set; }
        string Description { get; set; }
    }
}
