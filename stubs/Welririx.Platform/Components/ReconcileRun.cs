// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Core.Scheduling;

namespace Welririx.Platform.Components
{
    public class ReconcileRun : Component, IReconcileRun
    {
        public ReconcileRun(IAccessUser user) : base(user)
        {
            Schedule = new Schedule();
        }

        public int ReconcileRunKey { get; set; }
        public Schedule Schedule { get; private set; }
        public int CommitNumber { get; set; }
        public int TotalNumberOfAccounts { get; set; }
        public int AccountsReconciled { get; set; }
        public bool IsProcessing { get; set; }
        public DateTime CompletedDateTime { get; set; }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.RECONCILERUN WHERE RECONCILERUNKEY = @Key", P("Key", ReconcileRunKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Reconcile run " + ReconcileRunKey + " does not exist");
            Schedule.ScheduleKey = Converter.CastToInt(row["SCHEDULEKEY"]);
            CommitNumber = Converter.CastToInt(row["COMMITNUMBER"]);
            TotalNumberOfAccounts = Converter.CastToInt(row["TOTALACCOUNTS"]);
            AccountsReconciled = Converter.CastToInt(row["ACCOUNTSRECONCILED"]);
            IsProcessing = Converter.StringToBoolean(row["ISPROCESSING"]);
            CompletedDateTime = Converter.CastToDateTime(row["COMPLETEDDTTM"]);
            return Result.Success;
        }

        public Result Update()
        {
            Execute("UPDATE BILLING.RECONCILERUN SET TOTALACCOUNTS = @Total, ACCOUNTSRECONCILED = @Reconciled, ISPROCESSING = @Processing, COMPLETEDDTTM = @Completed WHERE RECONCILERUNKEY = @Key",
                P("Total", TotalNumberOfAccounts), P("Reconciled", AccountsReconciled), P("Processing", IsProcessing ? "Y" : "N"),
                P("Completed", CompletedDateTime), P("Key", ReconcileRunKey));
            return Result.Success;
        }

        /// <summary>The run's account criteria: a cycle when the run names one.</summary>
        public DBOperativeCollection CreateCriteriaForAccountsToReconcile()
        {
            var criteria = new DBOperativeCollection();
            var cycle = Converter.CastToString(Scalar("SELECT CYCLECODE FROM BILLING.RECONCILERUN WHERE RECONCILERUNKEY = @Key", P("Key", ReconcileRunKey)));
            if (cycle.Length > 0)
                criteria.Add(new IDOperativeByCommonID("Billing", "Account.CycleCode", ComparisonOperator.Equal, cycle));
            return criteria;
        }
    }
}
