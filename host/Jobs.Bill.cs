using System.IO;
using Welririx.Billing;
using Welririx.Billing.BatchProcesses.BillGeneration;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Host
{
    public static partial class Jobs
    {
        /// <summary>
        /// The bill run of the key (CDR, Utility or Interim): what it does follows its flags
        /// (calculate, post, refresh, output). The figures are printed whether or not it succeeds.
        /// </summary>
        public static Result Bill(IAccessUser user, int key, short workers, TextWriter output)
        {
            var run = ServerApplication.NewComponent<IBillRun>(user);
            run.BillRunKey = key;
            run.Load().Assert();

            var generator = new BillGenerator(run, workers);
            try
            {
                generator.Generate();
            }
            finally
            {
                var statistics = generator.Statistics;
                output.WriteLine("Bill run {0} ({1}): {2} accounts considered, {3} processed, {4} bills in exception",
                    key, run.RunType, statistics.TotalAccountsConsidered, statistics.TotalAccountsProcessed, statistics.TotalBillsInException);
                run.Load().Assert();
                output.WriteLine("Bill run {0}: {1} bills, principal total {2}, calculated {3}, posted {4}, posting {5}, outputting {6}, processing {7}",
                    key, run.Bills.GetTotalCount(), run.PrincipalTotal, run.IsCalculated ? "Y" : "N", run.IsPosted ? "Y" : "N",
                    run.IsPosting ? "Y" : "N", run.IsOutputting ? "Y" : "N", run.IsProcessing ? "Y" : "N");
            }
            return generator.LastInvocationResult;
        }
    }
}
