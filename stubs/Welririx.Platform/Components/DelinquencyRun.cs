// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A delinquency run (BILLING.DELINQUENCYRUN), its account and bill-type lists, the history row
    /// that a payment-reversal run re-enters from (its account is then the one account the run
    /// selects), and its criteria.
    /// </summary>
    public class DelinquencyRun : Component, IDelinquencyRun
    {
        private IDelinquencyRunCriteria _criteria;
        private int _accountKey;

        public DelinquencyRun(IAccessUser user) : base(user)
        {
            Accounts = new List<int>();
            BillTypes = new List<int>();
            BillType = new BillType(user) { BillTypeKey = 1 };
            AccountArea = new CodeReference();
            AccountClass = new CodeReference();
            AccountBillingCycle = new CodeReference();
            AccountGroup = new CodeReference();
            AccountSubGroup = new CodeReference();
            WaterMeterAddressRoute = new RouteReference();
            WaterMeterReadingCycle = new CodeReference();
        }

        public int DelinquencyRunKey { get; set; }
        public int CommitNumber { get; set; }
        public DelinquencyProcessType DelinquencyProcessType { get; set; }
        public List<int> Accounts { get; private set; }
        public List<int> BillTypes { get; private set; }
        public IBillType BillType { get; private set; }
        public CodeReference AccountArea { get; private set; }
        public CodeReference AccountClass { get; private set; }
        public CodeReference AccountBillingCycle { get; private set; }
        public CodeReference AccountGroup { get; private set; }
        public CodeReference AccountSubGroup { get; private set; }
        public RouteReference WaterMeterAddressRoute { get; private set; }
        public CodeReference WaterMeterReadingCycle { get; private set; }
        public bool IsAutoDecAndResolve { get; set; }
        public IDelinquencyHistory DelinquencyHistory { get; set; }
        public bool IsNSFReversal { get; set; }
        public int NumberOfExceptions { get; set; }
        public int NumberOfEntryAccounts { get; set; }
        public int NumberOfAdvancedAccounts { get; set; }
        public int TotalNumberOfAccounts { get; set; }
        public DateTime StartEntryRun { get; set; }
        public DateTime EndEntryRun { get; set; }
        public DateTime StartAdvancementRun { get; set; }
        public DateTime EndAdvancementRun { get; set; }
        public DateTime InitiatedDateTime { get; set; }

        /// <summary>The run's criteria (the library's class), made on first use: the run key, its schedule and the start time.</summary>
        public IDelinquencyRunCriteria DelinquencyRunCriteria
        {
            get
            {
                if (_criteria == null)
                {
                    _criteria = ServerApplication.NewComponent<IDelinquencyRunCriteria>(UserInfo);
                    _criteria.ProcessStartTime = DateTime.Now;
                    _criteria.ProcessType = UserExceptionProcessType.DelinquencyRun;
                }
                _criteria.RunKey = DelinquencyRunKey;
                _criteria.Account.AccountKey = _accountKey;
                _criteria.ScheduleKey = ScheduleKey;
                _criteria.RunType = RunType;
                _criteria.GroupCode = GroupCode;
                _criteria.SchemeCode = SchemeCode;
                return _criteria;
            }
        }

        public int ScheduleKey { get; private set; }

        /// <summary>What the run does to the delinquencies it advances (none: the batches decide).</summary>
        public DelinquencyRunType RunType { get; private set; }

        /// <summary>The delinquency group and scheme a transfer moves accounts into.</summary>
        public string GroupCode { get; private set; }
        public string SchemeCode { get; private set; }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.DELINQUENCYRUN WHERE DELINQUENCYRUNKEY = @Key", P("Key", DelinquencyRunKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Delinquency run " + DelinquencyRunKey + " does not exist");
            ScheduleKey = Converter.CastToInt(row["SCHEDULEKEY"]);
            CommitNumber = Converter.CastToInt(row["COMMITNUMBER"]);
            RunType = (DelinquencyRunType)Converter.CastToInt(row["RUNTYPE"]);
            GroupCode = Converter.CastToString(row["GROUPCODE"]);
            SchemeCode = Converter.CastToString(row["SCHEMECODE"]);
            DelinquencyProcessType = (DelinquencyProcessType)Converter.CastToString(row["PROCESSTYPE"]).FirstOrDefault();
            ((BillType)BillType).BillTypeKey = Math.Max(1, Converter.CastToInt(row["BILLTYPEKEY"]));
            AccountArea.Code = Converter.CastToString(row["AREA"]);
            AccountClass.Code = Converter.CastToString(row["ACCTCLASS"]);
            AccountBillingCycle.Code = Converter.CastToString(row["BILLINGCYCLE"]);
            AccountGroup.Code = Converter.CastToString(row["ACCTGRP"]);
            AccountSubGroup.Code = Converter.CastToString(row["ACCTSUBGRP"]);
            WaterMeterAddressRoute.RouteKey = Math.Max(1, Converter.CastToInt(row["ROUTEKEY"]));
            WaterMeterReadingCycle.Code = Converter.CastToString(row["READINGCYCLE"]);
            IsAutoDecAndResolve = Converter.StringToBoolean(row["AUTODECANDRESOLVEFLAG"]);
            IsNSFReversal = Converter.StringToBoolean(row["NSFREVERSALFLAG"]);
            var loaded = Components.DelinquencyHistory.LoadForRun(UserInfo, row["DELINQUENCYHISTORYKEY"], "run " + DelinquencyRunKey, out var history);
            if (loaded.HasFailed)
                return loaded;
            DelinquencyHistory = history;
            _accountKey = history == null ? 0 : history.AccountKey;
            NumberOfExceptions = Converter.CastToInt(row["EXCEPTIONS"]);
            NumberOfEntryAccounts = Converter.CastToInt(row["ENTRYACCOUNTS"]);
            NumberOfAdvancedAccounts = Converter.CastToInt(row["ADVANCEDACCOUNTS"]);
            TotalNumberOfAccounts = Converter.CastToInt(row["TOTALACCOUNTS"]);
            StartEntryRun = Converter.CastToDateTime(row["STARTENTRYRUN"]);
            EndEntryRun = Converter.CastToDateTime(row["ENDENTRYRUN"]);
            StartAdvancementRun = Converter.CastToDateTime(row["STARTADVANCEMENTRUN"]);
            EndAdvancementRun = Converter.CastToDateTime(row["ENDADVANCEMENTRUN"]);
            InitiatedDateTime = Converter.CastToDateTime(row["INITIATEDDTTM"]);
            Accounts.Clear();
            Accounts.AddRange(Query("SELECT ACCOUNTKEY FROM BILLING.DELINQUENCYRUNACCOUNT WHERE DELINQUENCYRUNKEY = @Key ORDER BY ACCOUNTKEY", P("Key", DelinquencyRunKey))
                .Rows.Cast<DataRow>().Select(r => Converter.CastToInt(r["ACCOUNTKEY"])));
            BillTypes.Clear();
            BillTypes.AddRange(Query("SELECT BILLTYPEKEY FROM BILLING.DELINQUENCYRUNBILLTYPE WHERE DELINQUENCYRUNKEY = @Key ORDER BY BILLTYPEKEY", P("Key", DelinquencyRunKey))
                .Rows.Cast<DataRow>().Select(r => Converter.CastToInt(r["BILLTYPEKEY"])));
            return Result.Success;
        }

        public Result Update()
        {
            Execute("UPDATE BILLING.DELINQUENCYRUN SET EXCEPTIONS = @Exceptions, ENTRYACCOUNTS = @Entry, ADVANCEDACCOUNTS = @Advanced, TOTALACCOUNTS = @Total, " +
                    "STARTENTRYRUN = @StartEntry, ENDENTRYRUN = @EndEntry, STARTADVANCEMENTRUN = @StartAdvance, ENDADVANCEMENTRUN = @EndAdvance WHERE DELINQUENCYRUNKEY = @Key",
                P("Exceptions", NumberOfExceptions), P("Entry", NumberOfEntryAccounts), P("Advanced", NumberOfAdvancedAccounts), P("Total", TotalNumberOfAccounts),
                P("StartEntry", StartEntryRun), P("EndEntry", EndEntryRun), P("StartAdvance", StartAdvancementRun), P("EndAdvance", EndAdvancementRun), P("Key", DelinquencyRunKey));
            return Result.Success;
        }
    }
}
