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
    /// <summary>A payment batch (BILLING.PAYMENTBATCH); its payments are BILLING.PAYMENT rows.</summary>
    public class PaymentBatch : Component, IPaymentBatch
    {
        private readonly PaymentCollection _payments;

        public PaymentBatch(IAccessUser user) : base(user)
        {
            ScheduleId = new Schedule();
            _payments = new PaymentCollection(this);
        }

        public int BatchKey { get; set; }
        public Schedule ScheduleId { get; private set; }
        public IPaymentCollection Payments { get { return _payments; } }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT SCHEDULEKEY FROM BILLING.PAYMENTBATCH WHERE BATCHKEY = @Key", P("Key", BatchKey));
            if (row == null)
                return Result.NoDataFound;
            ScheduleId.ScheduleKey = Converter.CastToInt(row["SCHEDULEKEY"]);
            return Result.Success;
        }

        /// <summary>
        /// Posts the payments loaded in Payments, all or none: each becomes a credit transaction of
        /// its account (BILLING.ACCTTRAN, marked for the journals run), the accounts' credits are
        /// applied to their open items oldest first, and the batch is marked posted by the run. A
        /// payment whose account does not exist fails the batch. No date means now.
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
                    Execute("INSERT INTO BILLING.ACCTTRAN (ACCOUNTKEY, PAYKEY, TRANDATE, TRANBY, TRANAMT, UNAPPLIEDAMT, NEEDSJOURNAL) VALUES (@Account, @PayKey, @TranDate, @TranBy, @TranAmt, @Unapplied, 'Y')",
                        P("Account", accountKey), P("PayKey", payment["PAYKEY"]), P("TranDate", postDate), P("TranBy", UserInfo.UserName), P("TranAmt", -amount), P("Unapplied", amount));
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
                Execute("UPDATE BILLING.PAYMENTBATCH SET POSTEDSTAT = 'Y', POSTDTTM = @PostDate, PAYMENTPOSTINGKEY = @RunKey WHERE BATCHKEY = @Key",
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
