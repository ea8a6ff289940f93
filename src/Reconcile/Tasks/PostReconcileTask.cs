/*
 * Saves a copy of the reconcile run after each batch, so the AccountsReconciled total that the
 * generator has just set on it is written to the database. Invoke adds the desktop batch
 * transaction flag before the update. An exception becomes an error result logged under account
 * key 1, with the schedule key read from the task's Context.
 */
using System;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.Reconcile.Tasks
{
    public class PostReconcileTask : WelririxContextTask
    {
        private IReconcileRun _reconcileRun;

        /// <summary>
        /// The generator sets Context through an object initializer after construction, so Context
        /// is not yet available inside this constructor.
        /// </summary>
        public PostReconcileTask(IReconcileRun reconcileRun)
        {
            if (reconcileRun == null)
                throw new ArgumentNullException("reconcileRun");

            _reconcileRun = reconcileRun;
        }

        public override void Invoke()
        {
            Result res = Result.Success;

            try
            {
                _reconcileRun.BatchFlags |= ComponentBatchFlags.DesktopBatchTransaction;

                // The result is assigned rather than added, so res holds exactly the result of the
                // update.
                res = _reconcileRun.Update();
            }
            catch (Exception er)
            {
                res += new Result(this, Welririx.Billing.BatchProcesses.BillingBatchProcesses.BatchErrors.General, ResultSeverity.Error, er);

                BillingCommon.ProcessLog.Save(
                    1,
                    res,
                    "PostReconcileTask:Invoke",
                    _reconcileRun.ReconcileRunKey,
                    this.Context.User,
                    UserExceptionProcessType.ReconcileRun,
                    ((ReconcileContext)this.Context).ReconcileScheduleKey);
            }

            LastInvocationResult += res;
        }

    }
}
