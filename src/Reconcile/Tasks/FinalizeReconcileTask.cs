/*
 * Closes a reconcile run after generation ends. The credit flag is first turned off for every
 * account key merged into ReconcileRunStatus. Only if that succeeds is the run marked as no longer
 * processing, stamped with the current time as completed, and saved. This class is not a worker
 * task; the generator calls Invoke directly and adds the returned result to its own. Any exception
 * becomes an error result and is written to the process log under account key 1, with the run and
 * schedule keys.
 */
using System;
using System.Linq;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Billing.BatchProcesses.Reconcile;
using Welririx.Core.BatchProcessing;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.Reconcile.Tasks
{
    public class FinalizeReconcileTask
    {
        private readonly ReconcileRunStatus _runStatus;
        private readonly IReconcileRun _reconcileRun;

        public ReconcileContext Context { get; private set; }

        /// <summary>
        /// All three arguments are required, and each is checked before any field is set.
        /// </summary>
        public FinalizeReconcileTask(ReconcileContext context, ReconcileRunStatus runStatus, IReconcileRun reconcileRun)
        {
            if(runStatus == null)
                throw new ArgumentNullException("runStatus");

            if (reconcileRun == null)
                throw new ArgumentNullException("reconcileRun");

            if (context == null)
                throw new ArgumentNullException("context");

            _runStatus = runStatus;
            _reconcileRun = reconcileRun;
            this.Context = context;
        }

        public Result Invoke()
        {
            Result res = Result.Success;

            try
            {
                res += this.TurnOffCreditFlag();
                if (res.IsSuccess)
                {
                    _reconcileRun.IsProcessing = false;
                    // The completion time is local time from DateTime.Now.
                    _reconcileRun.CompletedDateTime = DateTime.Now;

                    res += _reconcileRun.Update();
                }

                if (res.IsSuccess)
                {
                    BillingCommon.ProcessLog.Publish("FinalizeReconcileTask", "Successfully finalized Reconcile Run: " + _reconcileRun.ReconcileRunKey.ToString());
                }
            }
            catch (Exception er)
            {
                res += new Result(this,
                    Welririx.Billing.BatchProcesses.BillingBatchProcesses.BatchErrors.General,
                    ResultSeverity.Error,
                    er);

                BillingCommon.ProcessLog.Save(
                    1,
                    res,
                    "FinalizeTask (Reconcile):Invoke",
                    _reconcileRun.ReconcileRunKey,
                    this.Context.User,
                    UserExceptionProcessType.ReconcileRun,
                    _reconcileRun.Schedule.ScheduleKey);
            }

            return res;
        }

        private Result TurnOffCreditFlag()
        {
            var accounts = ServerApplication.NewComponent<IAccountCollection>(_reconcileRun.UserInfo);
            // The full list of merged keys goes to the collection in one call, together with the
            // run's commit number.
            return accounts.BatchUpdateCreditFlag(_runStatus.AccountKeys.ToList(), _reconcileRun.CommitNumber);
        }
    }


}
