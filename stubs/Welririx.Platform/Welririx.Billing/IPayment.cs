// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Data;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A payment (BILLING.PAYMENT).</summary>
    public interface IPayment : IComponent
    {
        int PaymentKey { get; set; }
        Result LoadByKey();
        Result ReversePenaltyPayment(DateTime reversalDate, ref DataTable paymentTransactions);
        void Clear();
    }
}
