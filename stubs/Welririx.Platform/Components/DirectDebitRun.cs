// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Core.Scheduling;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A direct-debit run record (BILLING.DIRECTDEBITRUN). Its transactions are its user's named
    /// transactions.
    /// </summary>
    public class DirectDebitRun : Component, IDirectDebitRun
    {
        public DirectDebitRun(IAccessUser user) : base(user)
        {
            Schedule = new Schedule();
            BillType = new BillType(user);
            BillRun = new BillRun(user);
            BillingCycle = new BillingCycle(user);
            ACHFileName = string.Empty;
        }

        public int DirectDebitRunKey { get; set; }
        public bool IsLoaded { get; private set; }
        public Schedule Schedule { get; private set; }
        public IBillType BillType { get; private set; }
        public IBillRun BillRun { get; private set; }
        public IBillingCycle BillingCycle { get; private set; }
        public DateTime ExtractThroughDate { get; set; }
        public bool CreateACHFile { get; set; }
        public bool IsReRun { get; set; }
        public int NumberOfBills { get; set; }
        public int PreNoteBankAccountCount { get; set; }
        public string ACHFileName { get; set; }
        public int NumberOfAccounts { get; set; }
        public int NumberOfACHEntries { get; set; }
        public decimal ACHEntryAmount { get; set; }
        public int PaymentBatchCount { get; set; }

        public CDBProvider GetProvider()
        {
            return Provider;
        }

        public Result BeginTransaction(string name)
        {
            return UserInfo.BeginTransaction(name);
        }

        public Result CommitTransaction(string name)
        {
            return UserInfo.CommitTransaction(name);
        }

        public Result RollBackTransaction(string name)
        {
            return UserInfo.RollBackTransaction(name);
        }

        public Result LoadByKey()
        {
            IsLoaded = false;
            var row = QueryRow("SELECT * FROM BILLING.DIRECTDEBITRUN WHERE DIRECTDEBITRUNKEY = @Key", P("Key", DirectDebitRunKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Direct-debit run " + DirectDebitRunKey + " does not exist");
            Schedule.ScheduleKey = Converter.CastToInt(row["SCHEDULEKEY"]);
            Schedule.Task = new ScheduleTask(UserInfo, Schedule.ScheduleKey);
            BillType.BillTypeKey = Converter.CastToInt(row["BILLTYPEKEY"]);
            BillRun.BillRunKey = Converter.CastToInt(row["BILLRUNKEY"]);
            BillingCycle.Code = Converter.CastToString(row["BILLINGCYCLE"]);
            ExtractThroughDate = Converter.CastToDateTime(row["EXTRACTTHROUGHDATE"]);
            CreateACHFile = Converter.StringToBoolean(row["CREATEACHFILE"]);
            IsReRun = Converter.StringToBoolean(row["ISRERUN"]);
            NumberOfBills = Converter.CastToInt(row["NUMBEROFBILLS"]);
            PreNoteBankAccountCount = Converter.CastToInt(row["PRENOTEBANKACCOUNTCOUNT"]);
            ACHFileName = Converter.CastToString(row["ACHFILENAME"]);
            NumberOfAccounts = Converter.CastToInt(row["NUMBEROFACCOUNTS"]);
            NumberOfACHEntries = Converter.CastToInt(row["NUMBEROFACHENTRIES"]);
            ACHEntryAmount = Converter.ConvertToDecimal(row["ACHENTRYAMOUNT"]);
            PaymentBatchCount = Converter.CastToInt(row["PAYMENTBATCHCOUNT"]);
            IsLoaded = true;
            return Result.Success;
        }

        /// <summary>Stores the run's figures.</summary>
        public Result Update()
        {
            try
            {
                Execute("UPDATE BILLING.DIRECTDEBITRUN SET NUMBEROFBILLS = @Bills, PRENOTEBANKACCOUNTCOUNT = @Prenoted, ACHFILENAME = @File, " +
                    "NUMBEROFACCOUNTS = @Accounts, NUMBEROFACHENTRIES = @Entries, ACHENTRYAMOUNT = @Amount, PAYMENTBATCHCOUNT = @Batches WHERE DIRECTDEBITRUNKEY = @Key",
                    P("Bills", NumberOfBills), P("Prenoted", PreNoteBankAccountCount), P("File", ACHFileName), P("Accounts", NumberOfAccounts),
                    P("Entries", NumberOfACHEntries), P("Amount", ACHEntryAmount), P("Batches", PaymentBatchCount), P("Key", DirectDebitRunKey));
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 2, ResultSeverity.Error, "Direct-debit run " + DirectDebitRunKey + " not updated", e);
            }
        }
    }
}
