// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>An account transaction (BILLING.ACCTTRAN).</summary>
    public interface IAccountTransaction : IComponent
    {
        ILineItem LineItem { get; }
        IPenalty Penalty { get; }
        decimal Amount { get; set; }

        /// <summary>Takes back a payment or credit applied by this transaction: a reversing transaction, and the credit is unapplied again.</summary>
        Result CreateAccountTransactionsForUnappliedPaymentOrCredit();
    }
}
