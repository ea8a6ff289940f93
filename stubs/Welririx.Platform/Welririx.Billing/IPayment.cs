// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using System.Data;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A payment of a payment batch (BILLING.PAYMENT).</summary>
    public interface IPayment : IComponent
    {
        int PaymentKey { get; set; }
        IPaymentBatch PaymentBatch { get; }
        decimal Amount { get; set; }
        IPaymentSource Source { get; }
        IAccount Account { get; }
        string Method { get; set; }
        int TraceNumber { get; set; }
        Employee ReceivedBy { get; set; }
        DateTime ReceivedDateTime { get; set; }
        decimal DonationAmount { get; set; }
        bool IsDonationIncluded { get; set; }
        Result Add();
        Result LoadByKey();
        Result ReversePenaltyPayment(DateTime reversalDate, ref DataTable paymentTransactions);
        void Clear();
    }
}
