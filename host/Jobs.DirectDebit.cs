using System.IO;
using Welririx.Billing;
using Welririx.Billing.BatchProcesses.DirectDebit;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Host
{
    public static partial class Jobs
    {
        /// <summary>Bank accounts a direct-debit task commits at a time, and prenote accounts a task takes.</summary>
        private const int DirectDebitCommitNumber = 100;

        /// <summary>
        /// The prenote and direct-debit run of the key: loads the run, builds its process object,
        /// starts it (load the setup, clear a re-run's last run, select the bank accounts to
        /// prenote and the bills due), generates it, finalizes it and marks its task completed or
        /// failed.
        /// </summary>
        public static Result DirectDebit(IAccessUser user, int key, short workers, TextWriter output)
        {
            var run = ServerApplication.NewComponent<IDirectDebitRun>(user);
            run.DirectDebitRunKey = key;
            run.LoadByKey().Assert();

            var process = new DDRProcessUtility(user, false, run);
            var result = process.StartDirectDebitRun();
            if (result.IsSuccess)
            {
                var generator = new DirectDebitGenerator(run, process, user, workers, DirectDebitCommitNumber);
                generator.Generate();
                result += generator.LastInvocationResult;
            }
            result += process.FinalizeDirectDebitRun();

            run.LoadByKey().Assert();
            var condition = run.Schedule.Task.GetCondition<DirectDebitRunTaskCondition>();
            condition.DirectDebitRunKey = key;
            condition.Status = result.IsSuccess ? "Completed" : "Failed";
            run.Schedule.Task.SetCondition(condition);
            result += run.Schedule.Task.Update();

            output.WriteLine("Direct-debit run {0}: {1} bills, {2} bank accounts to prenote ({3} prenoted), {4} accounts, {5} ACH entries of {6}, {7} payment batches, {8}",
                key, run.NumberOfBills, run.PreNoteBankAccountCount, condition.AccountsPrenoted, run.NumberOfAccounts, run.NumberOfACHEntries,
                run.ACHEntryAmount, run.PaymentBatchCount, condition.Status);
            return result;
        }
    }
}
