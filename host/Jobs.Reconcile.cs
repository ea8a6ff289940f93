using System.IO;
using Welririx.Billing;
using Welririx.Billing.BatchProcesses.Reconcile;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Host
{
    /// <summary>
    /// The jobs the host starts, one public method a process (its name is the process's name),
    /// each in a file of its own: load the run record, run its generator, report its figures.
    /// </summary>
    public static partial class Jobs
    {
        public static Result Reconcile(IAccessUser user, int key, short workers, TextWriter output)
        {
            var run = ServerApplication.NewComponent<IReconcileRun>(user);
            run.ReconcileRunKey = key;
            run.LoadByKey().Assert();

            var generator = new ReconcileGenerator(run, workers);
            generator.Generate();

            run.LoadByKey().Assert();
            output.WriteLine("Reconcile run {0}: {1} of {2} accounts reconciled, processing {3}, completed {4}",
                key, run.AccountsReconciled, run.TotalNumberOfAccounts, run.IsProcessing ? "Y" : "N", run.CompletedDateTime);
            return generator.LastInvocationResult;
        }
    }
}
