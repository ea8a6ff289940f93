/*
 * Runs a collections run from its stored record: it loads the run by key, hands the delinquency
 * generator an account-manager fetcher built on that run, then reloads the record and prints its
 * counts. The generator's last result is returned.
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
        /// <summary>The collections (or lien) run of the key: entry, advance or both, then its correspondence.</summary>
        public static Result Collections(IAccessUser user, int key, short workers, TextWriter output)
        {
            var run = ServerApplication.NewComponent<ICollectionsRun>(user);
            run.CollectionsRunKey = key;
            run.LoadByKey().Assert();

            // The delinquency job uses this same generator; the collections fetcher is what makes
            // this a collections run.
            var generator = new DelinquencyGenerator(new CollectionsAccountManagerFetcher(run), workers, user, key);
            generator.Generate();

            // The record is reloaded because the printed counts and completion time are written by
            // the generator, not held in the object loaded above.
            run.LoadByKey().Assert();
            output.WriteLine("Collections run {0}: {1} accounts, {2} in collections, {3} in liens, {4} exceptions, completed {5}",
                key, run.AccountsProcessed, run.CollectionsAccountsProcessed, run.LienAccountsProcessed, run.NumberOfExceptions, run.CompletedDateTime);
            return generator.LastInvocationResult;
        }
    }
}
