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
    /// A collections or lien run (BILLING.COLLECTIONSRUN), its line items, the history row that a
    /// payment-reversal run re-enters from (its account is then the one account the run selects),
    /// and its criteria.
    /// </summary>
    public class CollectionsRun : Component, ICollectionsRun
    {
        private IDelinquencyRunCriteria _criteria;
        private int _accountKey;

        public CollectionsRun(IAccessUser user) : base(user)
        {
            LineItems = new List<long>();
        }

        public int CollectionsRunKey { get; set; }
        public CollectionsProcessType ProcessingType { get; set; }
        public int CommitNumber { get; set; }
        public string CollectionsStatus { get; set; }
        public IList<long> LineItems { get; private set; }
        public IDelinquencyHistory DelinquencyHistory { get; set; }
        public bool IsNSFReversal { get; set; }
        public bool IsCollectionsExecutesLienProcess { get; set; }
        public int AccountDelinquencyKey { get; set; }
        public DateTime CompletedDateTime { get; set; }
        public int NumberOfExceptions { get; set; }
        public int CollectionsAccountsProcessed { get; set; }
        public int LienAccountsProcessed { get; set; }
        public int AccountsProcessed { get; set; }
        public int ScheduleKey { get; private set; }

        /// <summary>What the run does to the delinquencies it advances (none: the batches decide).</summary>
        public DelinquencyRunType RunType { get; private set; }

        /// <summary>The delinquency group and scheme the run puts accounts into.</summary>
        public string GroupCode { get; private set; }
        public string SchemeCode { get; private set; }

        /// <summary>The run's criteria (the library's class), made on first use: the run key, its schedule and the start time.</summary>
        public IDelinquencyRunCriteria DelinquencyRunCriteria
        {
            get
            {
                if (_criteria == null)
                {
                    _criteria = ServerApplication.NewComponent<IDelinquencyRunCriteria>(UserInfo);
                    _criteria.ProcessStartTime = DateTime.Now;
                    _criteria.ProcessType = UserExceptionProcessType.CollectionDelinquencyEntryRun;
                }
                _criteria.RunKey = CollectionsRunKey;
                _criteria.Account.AccountKey = _accountKey;
                _criteria.ScheduleKey = ScheduleKey;
                _criteria.RunType = RunType;
                _criteria.GroupCode = GroupCode;
                _criteria.SchemeCode = SchemeCode;
                return _criteria;
            }
        }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.COLLECTIONSRUN WHERE COLLECTIONSRUNKEY = @Key", P("Key", CollectionsRunKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Collections run " + CollectionsRunKey + " does not exist");
            ScheduleKey = Converter.CastToInt(row["SCHEDULEKEY"]);
            CommitNumber = Converter.CastToInt(row["COMMITNUMBER"]);
            RunType = (DelinquencyRunType)Converter.CastToInt(row["RUNTYPE"]);
            ProcessingType = (CollectionsProcessType)Converter.CastToString(row["PROCESSTYPE"]).FirstOrDefault();
            CollectionsStatus = Converter.CastToString(row["COLLECTIONSSTATUS"]);
            GroupCode = Converter.CastToString(row["GROUPCODE"]);
            SchemeCode = Converter.CastToString(row["SCHEMECODE"]);
            IsCollectionsExecutesLienProcess = Converter.StringToBoolean(row["LIENPROCESSFLAG"]);
            AccountDelinquencyKey = Math.Max(1, Converter.CastToInt(row["ACCOUNTDELINQUENCYKEY"]));
            var loaded = Components.DelinquencyHistory.LoadForRun(UserInfo, row["DELINQUENCYHISTORYKEY"], "collections run " + CollectionsRunKey, out var history);
            if (loaded.HasFailed)
                return loaded;
            DelinquencyHistory = history;
            _accountKey = history == null ? 0 : history.AccountKey;
            CompletedDateTime = Converter.CastToDateTime(row["COMPLETEDDTTM"]);
            NumberOfExceptions = Converter.CastToInt(row["EXCEPTIONS"]);
            CollectionsAccountsProcessed = Converter.CastToInt(row["COLLECTIONSACCOUNTS"]);
            LienAccountsProcessed = Converter.CastToInt(row["LIENACCOUNTS"]);
            AccountsProcessed = Converter.CastToInt(row["ACCOUNTSPROCESSED"]);
            LineItems.Clear();
            foreach (DataRow item in Query("SELECT LINEITEMKEY FROM BILLING.COLLECTIONSRUNLINEITEM WHERE COLLECTIONSRUNKEY = @Key ORDER BY LINEITEMKEY", P("Key", CollectionsRunKey)).Rows)
                LineItems.Add(Converter.CastToLong(item["LINEITEMKEY"]));
            return Result.Success;
        }

        public Result Update()
        {
            Execute("UPDATE BILLING.COLLECTIONSRUN SET COMPLETEDDTTM = @Completed, EXCEPTIONS = @Exceptions, COLLECTIONSACCOUNTS = @Collections, LIENACCOUNTS = @Liens, " +
                    "ACCOUNTSPROCESSED = @Processed WHERE COLLECTIONSRUNKEY = @Key",
                P("Completed", CompletedDateTime), P("Exceptions", NumberOfExceptions), P("Collections", CollectionsAccountsProcessed), P("Liens", LienAccountsProcessed),
                P("Processed", AccountsProcessed), P("Key", CollectionsRunKey));
            return Result.Success;
        }
    }
}
