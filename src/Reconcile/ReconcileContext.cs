/*
 * Carries a reconcile run's key and schedule key alongside the user in the batch context, so tasks
 * can log failures against the right run. LogException writes the given result to the process log
 * under account key 1. If that write itself fails, it throws, so a lost log entry surfaces as an
 * exception.
 */
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchManager;
using Welririx.Core.BatchManager.Generation.Context;
using Welririx.Core.BatchProcessing;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.Reconcile
{
    public class ReconcileContext : DefaultGenerationContext<ReconcileContext>
    {
        public int ReconcileRunKey { get; set; }
        public int ReconcileScheduleKey { get; set; }

        public ReconcileContext()
           : this(null)
        {
        }

        public ReconcileContext(IAccessUser user)
            : base(user)
        {
        }

        public void LogException(Result res, string objectName)
        {
            Result thisResult = Result.Success;

            thisResult += ProcessLog.Save(1,
                res,
                this,
                this.ReconcileRunKey,
                this.User,
                UserExceptionProcessType.ReconcileRun,
                this.ReconcileScheduleKey);

            if (thisResult.HasFailed)
                throw new System.Exception("Exception occurred while attempting to save Process Log data in ReconcileTask" + res.Description);

        }
    }
}
