/*
 * Runs the delinquency milestone evaluation over one batch of accounts. For each account Invoke
 * saves its state, then, with retry, opens a transaction and passes each of its delinquencies to
 * the milestone manager. A success is committed and counted in StatisticsContext, while a failure
 * is rolled back, counted as an exception and saved to the process log. With a run key above 1 a
 * failing account is skipped and the task ends with a warning; otherwise the first failure ends
 * the batch, and a thrown exception always does. Afterwards timings and a summary are published
 * and, for run keys above 1, the statistics are handed to the run's statistics object.
 */
using System;
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchManager.Generation;
using Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Statistics;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.Tasks
{
    /// <summary>
    /// Task to process <see cref="DelinquencyMilestones"/> and <see cref="DelinquencyHistory"/> data.
    /// </summary>
    public class DefaultTask : WelririxContextTask
    {
        /// <summary>
        /// Set only when an account fails while the run key is above 1; Invoke then turns a
        /// successful result into a warning.
        /// </summary>
        private bool setWarning = false;

        /// <summary>
        /// The generation context under which the task is running.
        /// </summary>
        protected DelinquencyContext Context
        {
            get { return (DelinquencyContext)base.Context; }
            set { base.Context = value; }
        }

        /// <summary>
        /// Stores processed statistics.
        /// </summary>
        protected DelinquencyStatisticsContext StatisticsContext { get; private set; }

        /// <summary>
        /// Stores the data regarding the processed accounts.
        /// </summary>
        protected IAccountBatch AccountBatch { get; private set; }
        
        /// <summary>
        /// Constructor for the object.
        /// </summary>
        public DefaultTask(DelinquencyContext context, IAccountBatch accountBatch)
        {
            this.Context = context;
            this.AccountBatch = accountBatch;

            // Each task counts into its own statistics context, which Invoke passes on after the
            // batch.
            StatisticsContext = new DelinquencyStatisticsContext(context.User);
        }

        /// <summary>
        /// The same name is used to begin, commit and roll back, so the three calls refer to one
        /// transaction.
        /// </summary>
        private string TransactionHandlerID
        {
            get { return "Initialize"; }
        }

        /// <summary>
        /// Starts the task.
        /// </summary>
        public override void Invoke()
        {
            Result result = Result.Success;
            if (!IsHalting)
            {
                if (AccountBatch != null)
                {
                    ProcessLog.Publish(this, "Started batch for " + AccountBatch.AccountKeys.Count + " Accounts.");
                    // The time logger is reached through the type rather than this task's context;
                    // clearing it first drops earlier entries before this batch's timings are
                    // recorded.
                    DelinquencyContext.TimeLogger.Clear();
                    if (result.IsSuccess)
                    {
                        result += ProcessDelinquenciesForAccounts();
                    }

                    // Counts accounts neither processed nor counted as exceptions, such as those
                    // left after a break or halt: 100 keys with 90 processed and 1 exception give
                    // 9 omitted.
                    int badAccounts = AccountBatch.AccountKeys.Count - (StatisticsContext.NumberExceptions + StatisticsContext.TotalProcessed);
                    ProcessPerformanceLogs();

                    ProcessLog.Publish(this, "Completed batch with " + StatisticsContext.TotalProcessed + " processed, " +
                                             StatisticsContext.NumberExceptions + " errors, and " +
                                             badAccounts + " accounts omitted.");
                }

                if (Context.RunCriteria.RunKey > 1)
                {
                    Context.Statistics.UpdateStatistics(StatisticsContext);
                }

                // A success result is replaced by a warning when a skipped account failure was
                // recorded.
                if (result.IsSuccess && setWarning)
                {
                    result = new Result(0, ResultSeverity.Warning, "At least one Account has encountered an error during processing.");
                }
            }

            LastInvocationResult += result;
        }

        /// <summary>
        /// Takes all of the performance logs and publishes their data.
        /// </summary>
        private void ProcessPerformanceLogs()
        {
            foreach (KeyValuePair<String, TimeLog> kvp in DelinquencyContext.TimeLogger.List)
            {
                ProcessLog.Publish(this, String.Format("Process ({0}) executed ({1}) times for a total duration of: {2}", kvp.Key, kvp.Value.ExecutionCount, kvp.Value.Time.ToString()));
            }
            // Cleared after publishing so the same entries are not reported again.
            DelinquencyContext.TimeLogger.Clear();
        }

        /// <summary>
        /// Evaluates all delinquency values for accounts.
        /// </summary>
        private Result ProcessDelinquenciesForAccounts()
        {
            Result result = Result.Success;

            DelinquencyContext.TimeLogger.StartLog("LoadData");
            List<Account> accounts = AccountBatch.GetAccounts(Context);
            DelinquencyContext.TimeLogger.StopLog("LoadData");

            foreach (Account account in accounts)
            {
                if (IsHalting) break;

                try
                {
                    // The saved state lets EvaluateAccount restore the account when the evaluation
                    // returns code 6018.
                    account.SaveState();
                    result += Context.User.GetProvider().ExecuteWithRetry(() => EvaluateAccount(account));

                    if (result.IsSuccess)
                    {
                        // A commit only follows a successful evaluation, and the account is
                        // counted as processed only when the commit also succeeds.
                        result += Context.User.CommitTransaction(TransactionHandlerID);
                        if (result.IsSuccess)
                        {
                            StatisticsContext.Increment(account);
                        }
                    }

                    // Covers a failure from either the evaluation or the commit.
                    if (result.HasFailed)
                    {
                        result += Context.User.RollBackTransaction(TransactionHandlerID);
                        StatisticsContext.IncrementExceptionCount();
                        result += ProcessLog.Save(account.AccountKey, result, this, Context.RunCriteria.RunKey, Context.User, Context.RunCriteria.ProcessType, Context.RunCriteria.ScheduleKey);

                        if (Context.RunCriteria.RunKey > 1)
                        {
                            setWarning = true;
                        }
                        else
                        {
                            break;
                        }
                    }

                    // Reset so one account's failure does not fail the next. After skipped
                    // failures the loop returns success and the warning comes from setWarning,
                    // while the break in the else branch returns the failed result.
                    result = Result.Success;
                }
                catch (Exception e)
                {
                    // An exception rolls back, counts and logs the account like a failure, but
                    // always ends the batch whatever the run key.
                    result += new Result(this, 72500997, ResultSeverity.Error, e);
                    result += Context.User.RollBackTransaction(TransactionHandlerID);
                    StatisticsContext.IncrementExceptionCount();
                    result += ProcessLog.Save(account.AccountKey, result, this, Context.RunCriteria.RunKey, Context.User, Context.RunCriteria.ProcessType, Context.RunCriteria.ScheduleKey);
                    break;
                }
            }

            return result;
        }

        private Result EvaluateAccount(Account account)
        {
            Result result = Result.Success;

            // A transaction is begun on every attempt, and the loop stops at the first delinquency
            // whose processing fails, leaving later ones unprocessed.
            result += Context.User.BeginTransaction(TransactionHandlerID);
            foreach (AccountDelinquency accountDelinquency in account.AccountDelinquencys)
            {
                result += Context.MilestoneManager.ProcessDelinquency(accountDelinquency);
                if (result.HasFailed) break;
            }

            if(result.Code == 6018)
                account.RestoreState();

            return result;
        }
    }
}
