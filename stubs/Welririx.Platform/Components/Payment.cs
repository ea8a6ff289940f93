// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Data;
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

        public int PaymentKey { get; set; }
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
                Execute("INSERT INTO BILLING.PAYMENT (PAYKEY, BATCHKEY, ACCOUNTKEY, AMOUNT, SOURCECODE, PAYMETHOD, TRACENO, RECEIVEDBY, RECEIVEDDTTM, DONATIONAMT, DONATIONFLAG) " +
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
    
        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.PAYMENT WHERE PAYKEY = @Key", P("Key", PaymentKey));
            if (row == null)
                return Result.NoDataFound;
            PaymentBatch.BatchKey = Converter.CastToInt(row["BATCHKEY"]);
            Account.AccountKey = Converter.CastToInt(row["ACCOUNTKEY"]);
            Amount = Converter.ConvertToDecimal(row["AMOUNT"]);
            return Result.Success;
        }

        /// <summary>
        /// Takes back what the payment paid of penalties and interest: each of its penalty and
        /// interest transactions gets a reversing transaction on the date, and the amount is a credit
        /// of the account again. The reversing transactions are handed back.
        /// </summary>
        public Result ReversePenaltyPayment(DateTime reversalDate, ref DataTable paymentTransactions)
        {
            try
            {
                paymentTransactions = Query("SELECT * FROM BILLING.ACCTTRAN WHERE PAYKEY = @Key AND TRANSACTIONDESIGNATOR IN (@Penalty, @Interest)",
                    P("Key", PaymentKey), P("Penalty", (int)TransactionDesignator.PenaltyCharge), P("Interest", (int)TransactionDesignator.InterestCharge));
                foreach (DataRow tran in paymentTransactions.Rows)
                    Execute("INSERT INTO BILLING.ACCTTRAN (ACCOUNTKEY, PAYKEY, LINEITEMKEY, TRANDATE, TRANBY, TRANAMT, UNAPPLIEDAMT, TRANSACTIONDESIGNATOR, TRANSACTIONTYPE) " +
                        "VALUES (@Account, @Key, @LineItem, @TranDate, @TranBy, @Amount, @Unapplied, @Designator, @Type)",
                        P("Account", tran["ACCOUNTKEY"]), P("Key", PaymentKey), P("LineItem", tran["LINEITEMKEY"]), P("TranDate", reversalDate), P("TranBy", UserInfo.UserName),
                        P("Amount", -Converter.ConvertToDecimal(tran["TRANAMT"])), P("Unapplied", Math.Abs(Converter.ConvertToDecimal(tran["TRANAMT"]))),
                        P("Designator", tran["TRANSACTIONDESIGNATOR"]), P("Type", (int)TransactionType.PaymentAdjustment));
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 2, ResultSeverity.Error, "Penalty payments of payment " + PaymentKey + " not reversed", e);
            }
        }

        public void Clear()
        {
            PaymentKey = 0;
            Amount = 0;
            Method = null;
            TraceNumber = 0;
            DonationAmount = 0;
            IsDonationIncluded = false;
        }
    }
}
