// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Schema;

namespace Welririx.Billing
{
    /// <summary>An account transaction (BILLING.ACCTTRAN, key TRANNO).</summary>
    [BusinessTable("BILLING.ACCTTRAN")]
    public interface IAccountTransaction : IComponent
    {
        long TransactionNumber { get; set; }
        IAccount Account { get; }
        Result LoadByKey();
        ILineItem LineItem { get; }
        IPenalty Penalty { get; }
        decimal Amount { get; set; }

        /// <summary>Takes back a payment or credit applied by this transaction: a reversing transaction, and the credit is unapplied again.</summary>
        Result CreateAccountTransactionsForUnappliedPaymentOrCredit();
    }
}
