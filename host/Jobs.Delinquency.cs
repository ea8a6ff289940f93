/*
 * Runs a delinquency run from its stored record: it loads the run by key, gives the delinquency
 * generator a fetcher built on the loaded run, then reloads the record to print its account,
 * entry, advance and exception counts. The generator's last result is returned.
 */
using System.IO;
using Welririx.Billing;
using Welririx.Billing.BatchProcesses.DelinquencyRun;
using Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement.Fetchers;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Host
{
    public static partial class Jobs
    {
        /// <summary>The delinquency run of the key: entry, advance or both, then its correspondence.</summary>
        public static Result Delinquency(IAccessUser user, int key, short workers, TextWriter output)
        {
            var run = ServerApplication.NewComponent<IDelinquencyRun>(user);
            run.DelinquencyRunKey = key;
            run.LoadByKey().Assert();

            var generator = new DelinquencyGenerator(new DelinquencyAccountManagerFetcher(run), workers, user, key);
            generator.Generate();

            // The record is reloaded because the counts printed below are written by the
            // generator, not held in the object loaded before it ran.
            run.LoadByKey().Assert();
            output.WriteLine("Delinquency run {0}: {1} accounts, {2} entered, {3} advanced, {4} exceptions",
                key, run.TotalNumberOfAccounts, run.NumberOfEntryAccounts, run.NumberOfAdvancedAccounts, run.NumberOfExceptions);
            return generator.LastInvocationResult;
        }
    }
}
