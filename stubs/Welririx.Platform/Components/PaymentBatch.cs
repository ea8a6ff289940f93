// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Scheduling;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A payment batch (BILLING.PAYBATCH); its payments are BILLING.PAYMENT rows. Add gives it the
    /// next key of BILLING.ZEQ_PAYBATCH and the number AutoGeneratePrefix + key; it starts open
    /// (BATCHSTAT 'O') and unposted (POSTFLAG 'N').
    /// </summary>
    public class PaymentBatch : Component, IPaymentBatch
    {
        private readonly PaymentCollection _payments;

        public PaymentBatch(IAccessUser user) : base(user)
        {
            ScheduleId = new Schedule();
            _payments = new PaymentCollection(this);
            Source = new PayBatchSource(user);
            DirectDebitRun = new DirectDebitRun(user);
            AutoGeneratePrefix = string.Empty;
        }

        public int BatchKey { get; set; }
        public string AutoGeneratePrefix { get; set; }
        public bool IsAutoPost { get; set; }
        public IPayBatchSource Source { get; private set; }
        public IDirectDebitRun DirectDebitRun { get; private set; }
        public DateTime FromDateTime { get; set; }
        public string Description { get; set; }
        public Schedule ScheduleId { get; private set; }
        public IPaymentCollection Payments { get { return _payments; } }

        public Result Add()
        {
            try
            {
                int key = Converter.CastToInt(Scalar("SELECT BILLING.ZEQ_PAYBATCH.NEXTVAL FROM DUAL"));
                Execute("INSERT INTO BILLING.PAYBATCH (BATCHKEY, BATCHNO, SOURCECODE, AUTOPOSTFLAG, DIRECTDEBITRUNKEY, BATCFROMDTTM, DESCRIPTION, BATCHCT, BATCHAMT, BATCHSTAT, POSTFLAG, RDYPSTFLAG) " +
                    "VALUES (@Key, @Number, @Source, @AutoPost, @Run, @From, @Description, 0, 0, 'O', 'N', 'N')",
                    P("Key", key), P("Number", AutoGeneratePrefix + key), P("Source", Source.Code), P("AutoPost", IsAutoPost ? "Y" : "N"),
                    P("Run", DirectDebitRun.DirectDebitRunKey), P("From", FromDateTime), P("Description", Description));
                BatchKey = key;
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "Payment batch not added", e);
            }
        }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT SCHEDULEKEY FROM BILLING.PAYBATCH WHERE BATCHKEY = @Key", P("Key", BatchKey));
            if (row == null)
                return Result.NoDataFound;
            ScheduleId.ScheduleKey = Converter.CastToInt(row["SCHEDULEKEY"]);
            return Result.Success;
        }

        /// <summary>
        /// Posts the payments loaded in Payments, all or none: each becomes a credit transaction of
        /// its account (BILLING.ACCTTRAN, a payment of principal, marked for the journals run), the
        /// accounts' credits are applied to their open items oldest first, and the batch is marked
        /// posted by the run. A payment whose account does not exist fails the batch. No date means now.
        /// </summary>
        public Result Post(DateTime postDate, int runKey)
        {
            if (postDate == NullDefault.DateTimeDefault)
                postDate = DateTime.Now;
            var provider = Provider;
            var result = provider.BeginTransaction("PostPaymentBatch");
            if (result.HasFailed)
                return result;
            try
            {
                var accounts = new List<Account>();
                foreach (DataRow payment in _payments.Rows)
                {
                    int accountKey = Converter.CastToInt(payment["ACCOUNTKEY"]);
                    var account = accounts.Find(a => a.AccountKey == accountKey);
                    if (account == null)
                    {
                        account = new Account(UserInfo) { AccountKey = accountKey };
                        result = account.LoadByKey();
                        if (result.HasFailed)
                        {
                            provider.Rollback("PostPaymentBatch");
                            return new Result(this, 1, ResultSeverity.Error, "Payment " + payment["PAYKEY"] + " of batch " + BatchKey + ": " + result.Description);
                        }
                        accounts.Add(account);
                    }
                    decimal amount = Converter.ConvertToDecimal(payment["AMOUNT"]);
                    Execute("INSERT INTO BILLING.ACCTTRAN (ACCOUNTKEY, PAYKEY, TRANDATE, TRANBY, TRANAMT, UNAPPLIEDAMT, TRANSACTIONDESIGNATOR, TRANSACTIONTYPE, NEEDSJOURNAL) " +
                        "VALUES (@Account, @PayKey, @TranDate, @TranBy, @TranAmt, @Unapplied, @Designator, @Type, 'Y')",
                        P("Account", accountKey), P("PayKey", payment["PAYKEY"]), P("TranDate", postDate), P("TranBy", UserInfo.UserName), P("TranAmt", -amount), P("Unapplied", amount),
                        P("Designator", (int)TransactionDesignator.Principal), P("Type", (int)TransactionType.Payment));
                }
                foreach (var account in accounts)
                {
                    result = account.ReconcileAccount(postDate);
                    if (result.HasFailed)
                    {
                        if (provider.InTransaction)
                            provider.Rollback("PostPaymentBatch");
                        return result;
                    }
                }
                Execute("UPDATE BILLING.PAYBATCH SET POSTFLAG = 'Y', POSTDTTM = @PostDate, PAYMENTPOSTINGKEY = @RunKey WHERE BATCHKEY = @Key",
                    P("PostDate", postDate), P("RunKey", runKey), P("Key", BatchKey));
                return provider.Commit("PostPaymentBatch");
            }
            catch (Exception e)
            {
                provider.Rollback("PostPaymentBatch");
                return new Result(this, 2, ResultSeverity.Error, "Posting of payment batch " + BatchKey + " failed", e);
            }
        }
    }
}
