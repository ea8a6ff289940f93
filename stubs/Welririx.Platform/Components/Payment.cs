// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>A payment of a payment batch (BILLING.PAYMENT); Add gives it the next key of BILLING.ZEQ_PAYMENT.</summary>
    public class Payment : Component, IPayment
    {
        public Payment(IAccessUser user) : base(user)
        {
            PaymentBatch = new PaymentBatch(user);
            Source = new PaymentSource(user);
            Account = new Account(user);
        }

        public int PaymentKey { get; private set; }
        public IPaymentBatch PaymentBatch { get; private set; }
        public decimal Amount { get; set; }
        public IPaymentSource Source { get; private set; }
        public IAccount Account { get; private set; }
        public string Method { get; set; }
        public int TraceNumber { get; set; }
        public Employee ReceivedBy { get; set; }
        public DateTime ReceivedDateTime { get; set; }
        public decimal DonationAmount { get; set; }
        public bool IsDonationIncluded { get; set; }

        public Result Add()
        {
            try
            {
                int key = Converter.CastToInt(Scalar("SELECT BILLING.ZEQ_PAYMENT.NEXTVAL FROM DUAL"));
                Execute("INSERT INTO BILLING.PAYMENT (PAYKEY, BATCHKEY, ACCOUNTKEY, PAYAMT, SOURCECODE, PAYMETHOD, TRACENO, RECEIVEDBY, RECEIVEDDTTM, DONATIONAMT, DONATIONFLAG) " +
                    "VALUES (@Key, @Batch, @Account, @Amount, @Source, @Method, @Trace, @By, @Received, @Donation, @DonationFlag)",
                    P("Key", key), P("Batch", PaymentBatch.BatchKey), P("Account", Account.AccountKey), P("Amount", Amount), P("Source", Source.Code),
                    P("Method", Method), P("Trace", TraceNumber), P("By", ReceivedBy == null ? null : ReceivedBy.EmployeeID), P("Received", ReceivedDateTime),
                    P("Donation", DonationAmount), P("DonationFlag", IsDonationIncluded ? "Y" : "N"));
                PaymentKey = key;
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "Payment for account " + Account.AccountKey + " not added", e);
            }
        }
    }
}
