/*
 * Runs one penalty run: it loads the penalty record of the key and runs the penalty generator on
 * it. It then prints two reports: first the generator's in-memory statistics, then the record as
 * reloaded after the run. The generator's last result is returned only after both reports are
 * written.
 */
using System.IO;
using Welririx.Billing;
using Welririx.Billing.BatchProcesses.PenaltyRun;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Host
{
    public static partial class Jobs
    {
        /// <summary>
        /// A penalty run of any type (penalty, projection, appeal or automatic, cancel-rebill,
        /// reversal or waiver): the penalty record of the key chooses what the generator does.
        /// </summary>
        public static Result Penalty(IAccessUser user, int key, short workers, TextWriter output)
        {
            var penalty = ServerApplication.NewComponent<IPenalty>(user);
            penalty.PenaltyKey = key;
            penalty.Load().Assert();

            var generator = new PenaltyGenerator(penalty, workers);
            generator.Generate();

            // These are the counters the generator kept in memory during this invocation, read
            // before the record is reloaded.
            var statistics = generator.Statistics;
            output.WriteLine("Penalty run {0} ({1}): {2} of {3} accounts processed, {4} in exception, total {5}",
                key, penalty.RunType, statistics.TotalAccountsProcessed, statistics.TotalAccountsConsidered, statistics.TotalBillsInException, statistics.PenaltyTotalAmount);
            // The reload picks up the totals, rate and start and stop times that the run stored on
            // the record.
            penalty.Load().Assert();
            // Both dates print in 24-hour time to the second.
            output.WriteLine("Penalty record {0}: accounts {1} of {2}, exceptions {3}, total amount {4}, accounts a minute {5}, started {6:yyyy-MM-dd HH:mm:ss}, stopped {7:yyyy-MM-dd HH:mm:ss}",
                key, penalty.NumberOfAccounts, penalty.TotalNumberOfAccounts, penalty.NumberOfExceptions, penalty.TotalAmount, penalty.RunAverage, penalty.StartDateTime, penalty.StopDateTime);
            return generator.LastInvocationResult;
        }
    }
}
