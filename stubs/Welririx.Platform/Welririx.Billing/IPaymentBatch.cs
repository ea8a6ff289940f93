// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.Scheduling;

namespace Welririx.Billing
{
    /// <summary>A payment batch (BILLING.PAYBATCH) and its payments (BILLING.PAYMENT).</summary>
    public interface IPaymentBatch : IPaymentBatchBase
    {
        int BatchKey { get; set; }
        string AutoGeneratePrefix { get; set; }
        Schedule ScheduleId { get; }
        IPaymentCollection Payments { get; }
        Result Add();
        Result LoadByKey();
        Result Post(DateTime postDate, int runKey);
    }
}
