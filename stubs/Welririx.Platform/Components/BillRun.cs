// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using Welririx.Billing;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Core.Scheduling;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A bill run (BILLING.BILLRUN): its settings, the flags that say what it does next
    /// (calculate, post, refresh, output) and its figures. Licences are never purchased here.
    /// </summary>
    public class BillRun : Component, IBillRun
    {
        public BillRun(IAccessUser user) : base(user)
        {
            Schedule = new Schedule();
            FrequencyInfo = new ListDictionary();
            SelectedAccounts = new List<int>();
            BillType = new RunBillType(this);
            Bills = new RunBills(this);
        }

        public int BillRunKey { get; set; }
        public BillRunType RunType { get; private set; }
        public DateTime BillingPeriodFromDate { get; private set; }
        public DateTime BillingPeriodToDate { get; private set; }
        public IBillRunBillType BillType { get; private set; }
        public int CommitNumber { get; private set; }
        public int NumberOfBillsInRun { get; set; }
        public double RunAverageBPM { get; set; }
        public int NumberOfExceptions { get; set; }
        public int TotalNumberOfBills { get; set; }
        public decimal PrincipalTotal { get; set; }
        public IBillRunBills Bills { get; private set; }
        public bool IsPosted { get; set; }
        public bool IsCalculated { get; set; }
        public bool IsCalculating { get; set; }
        public bool IsPosting { get; set; }
        public bool IsOutputting { get; set; }
        public bool IsRefreshBillBalances { get; set; }
        public bool IsRefreshBillMailToInfo { get; set; }
        public bool IsPreselected { get; private set; }
        public bool IsReCalculate { get; private set; }
        public bool IsCancelReBill { get; private set; }
        public bool IsInitializePhase { get; set; }
        public bool IsProcessing { get; set; }
        public bool IsResumeMode { get; set; }
        public bool IsAbortPosting { get; set; }
        public bool IsSQLServer { get { return Provider.IsSQLServer; } }
        public bool WasSecondStepPosted { get { return false; } }
        public bool NoReadyToBillException { get; private set; }
        public bool NoServicesToBillException { get; private set; }
        public bool IsWaterLicensed { get { return false; } }
        public bool IsSewerLicensed { get { return false; } }
        public bool IsStormLicensed { get { return false; } }

        public bool HasAssetLicense(ServiceDefinitionAssetType assetType)
        {
            return false;
        }

        public ListDictionary FrequencyInfo { get; private set; }
        public DateTime BillGenerateDate { get; set; }
        public DateTime BillDate { get; private set; }
        public DateTime DueDate { get; private set; }
        public DateTime ReversedBillPostedDateTime { get; private set; }
        public int ReversedBillKey { get; private set; }
        public ICodeValue BillingCycle { get; private set; }
        public ICodeValue AccountArea { get; private set; }
        public ICodeValue AccountClass { get; private set; }
        public ICodeValue BillingStatus { get; private set; }
        public IRoute Route { get; private set; }
        public Schedule Schedule { get; private set; }
        public List<int> SelectedAccounts { get; set; }

        public CDBProvider GetProvider()
        {
            return Provider;
        }

        public DateTime GetBillGenerationsContextDate()
        {
            return BillGenerateDate;
        }

        public IBillRun CloneBillRun(IAccessUser user)
        {
            var clone = new BillRun(user) { BillRunKey = BillRunKey };
            clone.Load().Assert();
            return clone;
        }

        public Result LoadByKey()
        {
            return Load();
        }

        public Result Load()
        {
            var row = QueryRow("SELECT * FROM BILLING.BILLRUN WHERE BILLRUNKEY = @Key", P("Key", BillRunKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Bill run " + BillRunKey + " does not exist");
            RunType = (BillRunType)Converter.CastToInt(row["RUNTYPE"]);
            ((RunBillType)BillType).Load(Converter.CastToInt(row["BILLTYPEKEY"]));
            Schedule.ScheduleKey = Converter.CastToInt(row["SCHEDULEKEY"]);
            CommitNumber = Converter.CastToInt(row["COMMITNUMBER"]);
            BillingPeriodFromDate = Converter.CastToDateTime(row["BILLPERFRDATE"]);
            BillingPeriodToDate = Converter.CastToDateTime(row["BILLPERTODATE"]);
            BillDate = Converter.CastToDateTime(row["BILLDATE"]);
            DueDate = Converter.CastToDateTime(row["DUEDATE"]);
            BillGenerateDate = Converter.CastToDateTime(row["BILLGENERATEDATE"]);
            BillingCycle = new CodeValue(Converter.CastToString(row["CYCLECODE"]));
            AccountArea = new CodeValue(Converter.CastToString(row["AREACODE"]));
            AccountClass = new CodeValue(Converter.CastToString(row["CLASSCODE"]));
            BillingStatus = new CodeValue(Converter.CastToString(row["BILLINGSTATUSCODE"]));
            Route = new RouteReference(Converter.CastToInt(row["ROUTEKEY"]));
            ReversedBillKey = Converter.CastToInt(row["REVERSEDBILLKEY"]);
            ReversedBillPostedDateTime = Converter.CastToDateTime(row["REVERSEDBILLPOSTEDDTTM"]);
            IsCalculated = Flag(row, "CALCULATEDFLAG");
            IsCalculating = Flag(row, "CALCULATINGFLAG");
            IsPosting = Flag(row, "POSTINGFLAG");
            IsPosted = Flag(row, "POSTEDFLAG");
            IsOutputting = Flag(row, "OUTPUTTINGFLAG");
            IsRefreshBillBalances = Flag(row, "REFRESHBALANCESFLAG");
            IsRefreshBillMailToInfo = Flag(row, "REFRESHMAILTOFLAG");
            IsPreselected = Flag(row, "PRESELECTEDFLAG");
            IsReCalculate = Flag(row, "RECALCULATEFLAG");
            IsCancelReBill = Flag(row, "CANCELREBILLFLAG");
            IsInitializePhase = Flag(row, "INITIALIZEPHASEFLAG");
            IsProcessing = Flag(row, "PROCESSINGFLAG");
            IsResumeMode = Flag(row, "RESUMEFLAG");
            IsAbortPosting = Flag(row, "ABORTPOSTINGFLAG");
            NoReadyToBillException = Flag(row, "NOREADYTOBILLEXCEPTIONFLAG");
            NoServicesToBillException = Flag(row, "NOSERVICESTOBILLEXCEPTIONFLAG");
            NumberOfBillsInRun = Converter.CastToInt(row["NUMBEROFBILLSINRUN"]);
            RunAverageBPM = Converter.CastToDouble(row["RUNAVERAGEBPM"]);
            NumberOfExceptions = Converter.CastToInt(row["NUMBEROFEXCEPTIONS"]);
            TotalNumberOfBills = Converter.CastToInt(row["TOTALNUMBEROFBILLS"]);
            PrincipalTotal = Converter.ConvertToDecimal(row["PRINCIPALTOTAL"]);
            return Result.Success;
        }

        /// <summary>Writes the run's flags and figures back.</summary>
        public Result Update()
        {
            try
            {
                Execute("UPDATE BILLING.BILLRUN SET CALCULATEDFLAG = @Calculated, CALCULATINGFLAG = @Calculating, POSTINGFLAG = @Posting, " +
                        "POSTEDFLAG = @Posted, OUTPUTTINGFLAG = @Outputting, REFRESHBALANCESFLAG = @Balances, REFRESHMAILTOFLAG = @MailTo, " +
                        "INITIALIZEPHASEFLAG = @Initialize, PROCESSINGFLAG = @Processing, ABORTPOSTINGFLAG = @Abort, BILLGENERATEDATE = @GenerateDate, " +
                        "NUMBEROFBILLSINRUN = @Bills, RUNAVERAGEBPM = @Bpm, NUMBEROFEXCEPTIONS = @Exceptions, TOTALNUMBEROFBILLS = @Total, " +
                        "PRINCIPALTOTAL = @Principal WHERE BILLRUNKEY = @Key",
                    P("Calculated", YN(IsCalculated)), P("Calculating", YN(IsCalculating)), P("Posting", YN(IsPosting)), P("Posted", YN(IsPosted)),
                    P("Outputting", YN(IsOutputting)), P("Balances", YN(IsRefreshBillBalances)), P("MailTo", YN(IsRefreshBillMailToInfo)),
                    P("Initialize", YN(IsInitializePhase)), P("Processing", YN(IsProcessing)), P("Abort", YN(IsAbortPosting)),
                    P("GenerateDate", BillGenerateDate), P("Bills", NumberOfBillsInRun), P("Bpm", double.IsInfinity(RunAverageBPM) || double.IsNaN(RunAverageBPM) ? 0 : RunAverageBPM),
                    P("Exceptions", NumberOfExceptions), P("Total", TotalNumberOfBills), P("Principal", PrincipalTotal), P("Key", BillRunKey));
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 2, ResultSeverity.Error, "Bill run " + BillRunKey + " could not be updated", e);
            }
        }

        public Result BeginTransaction(string name)
        {
            return Provider.BeginTransaction(name);
        }

        public Result CommitTransaction(string name)
        {
            return Provider.Commit(name);
        }

        public Result RollBackTransaction(string name)
        {
            return Provider.Rollback(name);
        }

        private static bool Flag(DataRow row, string column)
        {
            return Converter.StringToBoolean(row[column]);
        }

        private static string YN(bool value)
        {
            return value ? "Y" : "N";
        }

        private class CodeValue : ICodeValue
        {
            public CodeValue(string code)
            {
                Code = code;
            }

            public string Code { get; private set; }
        }

        private class RouteReference : IRoute
        {
            public RouteReference(int key)
            {
                RouteKey = key;
            }

            public int RouteKey { get; private set; }
        }

        /// <summary>The run's bill type (BILLING.BILLTYPE); key 1 means every bill type.</summary>
        private class RunBillType : IBillRunBillType
        {
            private readonly BillRun _run;

            public RunBillType(BillRun run)
            {
                _run = run;
            }

            public int BillTypeKey { get; set; }
            public TrackReadingsBilledBy ReadingsTracked { get; private set; }
            public int CorrespondenceProcessSetup { get; private set; }
            public DateTime EffectiveDate { get; private set; }

            public void Load(int key)
            {
                BillTypeKey = key;
                var row = _run.QueryRow("SELECT * FROM BILLING.BILLTYPE WHERE BILLTYPEKEY = @Key", P("Key", key));
                if (row == null)
                    return;
                ReadingsTracked = (TrackReadingsBilledBy)Converter.CastToInt(row["READINGSTRACKED"]);
                CorrespondenceProcessSetup = Converter.CastToInt(row["CORRESPONDENCEPROCESSSETUP"]);
                EffectiveDate = Converter.CastToDateTime(row["EFFDATE"]);
            }
        }

        /// <summary>The bills of the run (BILLING.BILL).</summary>
        private class RunBills : IBillRunBills
        {
            private readonly BillRun _run;

            public RunBills(BillRun run)
            {
                _run = run;
            }

            public int GetTotalCount()
            {
                return Converter.CastToInt(_run.Scalar("SELECT COUNT(*) FROM BILLING.BILL WHERE BILLRUNKEY = @Key", P("Key", _run.BillRunKey)));
            }
        }
    }
}
