/*
 * Worker task for one batch of a penalty run: it loads the batch's accounts into its context,
 * calculates penalties and saves them. It stops early on a failed step or a halt request. Apart
 * from an early halt, the result is added to LastInvocationResult, and on success the batch's
 * counts and amounts are added to the shared statistics.
 */
using System;
using System.Linq;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.BatchManager.BatchTasks;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Tasks
{
    public class PenaltyTask : WelririxContextTask
    {
        public new PenaltyContext Context
        {
            get { return (PenaltyContext)base.Context; }
        }

        public PenaltyTask() { }

        public PenaltyTask(PenaltyContext context) : base(context) { }

        public override void Invoke()
        {
            var result = Result.Success;

            // A task that is already halting returns before touching the context, so it adds
            // nothing to the result or the statistics.
            if (IsHalting)
                return;

            try
            {
                result += Context.LoadAccounts();
                if (result.IsSuccess && !IsHalting)
                {
                    ProcessLog.Publish("PenaltyTask:ProcessPenalties", "Started Committing " + Context.Accounts.Count + " Account(s) to database.");
                    result += Context.Accounts.CalculatePenalty();
                    if (result.IsSuccess && !IsHalting)
                    {
                        result += Context.Accounts.SavePenalty();
                    }
                    ProcessLog.Publish("PenaltyTask:ProcessPenalties", "Finished Committing " + Context.Accounts.Count + " Account(s) with " + Context.Accounts.PenaltyFailures.Count() + " Exceptions");
                }
            }
            catch (Exception ex)
            {
                // An exception from any step becomes an error result, which also keeps the
                // statistics below from being updated.
                result += new Result(this, 1810018, ResultSeverity.Error, ex);
            }
            finally
            {
                if (result.IsSuccess)
                {
                    // For a scheduled run (schedule key above 1), account errors turn the success
                    // into a warning. The statistics below are still recorded, since the success
                    // check has already passed.
                    if (Context.HasErrors && Context.ClonedPenalty.Schedule.ScheduleKey > 1)
                    {
                        result = new Result(0, ResultSeverity.Warning, "At least one Account has encountered an error during processing.");
                    }
                    // Counts only eligible accounts with a bill whose penalty plus interest is
                    // above zero: bills of (5, 0) and (0, 0) count the account once and add 5 to
                    // the total below. These figures are recorded whenever the result is a
                    // success, including when a halt stopped the steps after loading.
                    Context.Statistics.IncrementAccountsProcessed(Context.Accounts.EligibleAccounts.Where(x => x.Bills.Exists(b => (b.InterestAmount + b.PenaltyAmount) > 0)).Count());
                    Context.Statistics.IncrementBillsInException(Context.Accounts.PenaltyFailures.Count());
                    Context.Statistics.IncrementPenaltyTotal(Context.Accounts.EligibleAccounts.Sum(x => x.Bills.Sum(b => b.PenaltyAmount + b.InterestAmount)));
                }
                LastInvocationResult += result;
            }
        }
    }
}
