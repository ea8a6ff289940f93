/*
 * Runs a journal run: it loads the record of the key, lets the journals generator work on it,
 * reloads the record, prints what was journaled and returns the generator's last result.
 */
using System.IO;
using Welririx.Billing;
using Welririx.Billing.BatchProcesses.JournalsRun;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Host
{
    public static partial class Jobs
    {
        public static Result Journals(IAccessUser user, int key, short workers, TextWriter output)
        {
            var run = ServerApplication.NewComponent<IJournalRun>(user);
            run.JournalRunKey = key;
            run.Load().Assert();

            var generator = new JournalsGenerator(run, workers);
            generator.Generate();

            // This second load picks up the counts, rate and end time that the generator saved.
            run.Load().Assert();
            // The format {3:0.##} prints the rate with at most two decimals and drops trailing
            // zeros, so 12.50 prints as 12.5.
            output.WriteLine("Journal run {0}: {1} account and {2} deposit transactions journaled, {3:0.##} a minute, exception {4}, processing {5}, ended {6}",
                key, run.NumberOfATProcessed, run.NumberOfDTProcessed, run.AverageTransactionsPerMinute, run.ProcessedWithException ? "Y" : "N", run.IsProcessing, run.EndOfRunDateTime);
            return generator.LastInvocationResult;
        }
    }
}
