/*
 * Reverses the penalties of a penalty run. The accounts are reloaded into the shared
 * PenaltyContext, any adjustment on the cloned penalty is priced and approved where allowed, and
 * each account's reversal is then written in its own database transaction. Invoke calls
 * ProcessPenaltyReversals, which runs ApproveWaivePenalty before ReversePenalties, and reversal
 * happens only once the adjustment is no longer pending approval. Counts of reversed accounts,
 * exceptions and the reversed amount gather in private fields and reach Context.Statistics only
 * when the whole invocation succeeds. A schedule key of 1 or less stops at the first failed
 * account, while a higher key logs the failure, sets Context.HasErrors and goes on to the next
 * account.
 */
using System;
using Welririx.Billing.BatchProcesses.PenaltyRun.Common;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Tasks
{
    public class ReversePenaltyTask : WelririxContextTask
    {
        /// <summary>
        /// These tallies are pushed into Context.Statistics by Invoke's finally block only when the
        /// result is a success, so a task that stops on an error leaves them unreported.
        /// </summary>
        private int exceptionCount = 0;
        private int accountPenalizedCount = 0;
        private decimal reversalTotal = 0;

        /// <summary>
        /// This property hides the base Context with a direct cast, so a context of any other type
        /// throws InvalidCastException on first access.
        /// </summary>
        public new PenaltyContext Context
        {
            get { return (PenaltyContext)base.Context; }
        }

        /// <summary>
        /// This is true when the cloned penalty has no adjustment, or when the adjustment has any
        /// status other than PendingApproval. CheckForApproval sets that status, so this property
        /// must be read after ApproveWaivePenalty has run.
        /// </summary>
        private bool IsAdjustmentApproved
        {
            get
            {
                if (Context.ClonedPenalty.Adjustment == null)
                    return true;
                else
                    return (Context.ClonedPenalty.Adjustment.Status != ApprovalStatus.PendingApproval ? true : false);
            }
        }

        public ReversePenaltyTask()
        {
        }

        public ReversePenaltyTask(PenaltyContext context)
           : base(context)
        {
        }

        public override void Invoke()
        {
            Result res = Result.Success;

            // When halting, no work is done and res stays Success, so only an empty result is
            // added below.
            if (!IsHalting)
            {
                try
                {
                    res += ProcessPenaltyReversals();
                }
                catch (Exception er)
                {
                    // Any exception that escapes the reversal work is folded into res, which makes
                    // the finally block skip the statistics update.
                    res += new Result(this, (Int64)BatchProcessResultsCodes.NonAuthorizedException, ResultSeverity.Error, er);
                }
                finally
                {
                    if (res.IsSuccess)
                    {
                        // On a schedule key above 1, the failed accounts have already been logged
                        // and skipped, so when HasErrors is set the task reports a warning instead
                        // of success.
                        if (Context.HasErrors && Context.ClonedPenalty.Schedule.ScheduleKey > 1)
                        {
                            res = new Result(0, ResultSeverity.Warning, "At least one Account has encountered an error during processing.");
                        }
                        Context.Statistics.IncrementAccountsProcessed(accountPenalizedCount);
                        Context.Statistics.IncrementBillsInException(exceptionCount);
                        Context.Statistics.IncrementPenaltyTotal(reversalTotal);
                    }
                }
            }
            // The result is added to, not assigned, so results from earlier invocations stay in
            // LastInvocationResult.
            LastInvocationResult += res;
        }

        private Result ProcessPenaltyReversals()
        {
            Result res = Result.Success;

            /*reload accounts*/
            res += Context.LoadAccounts();

            /*approve/wave adjustment*/
            if (res.IsSuccess && Context.ClonedPenalty.Adjustment != null && !IsHalting)
            {
                // This call sets the adjustment amount from the loaded accounts and then either
                // approves the adjustment or leaves it pending. A failed result here blocks the
                // reversal below.
                res += this.ApproveWaivePenalty();
            }

            // Reversal needs loaded accounts and an adjustment that is either absent or past
            // PendingApproval. A pending adjustment leaves res successful but reverses nothing.
            if (res.IsSuccess && Context.Accounts != null && IsAdjustmentApproved == true && !IsHalting)
            {
                res += ReversePenalties();
            }
            return res;
        }
   
        private Result ReversePenalties()
        {
            Result res = Result.Success;

            ProcessLog.Publish("ReversePenaltyTask:ReversePenalties", "Started Committing records " + Context.Accounts.Count.ToString() + " in database.");

            // The amount is reset to zero for each account and passed by reference, so
            // SaveReverseTransactions reports only the amount reversed for that one account.
            decimal apfeeamount;

            foreach (Account account in Context.Accounts)
            {
                if (IsHalting)
                {
                    break;
                }

                // Each account runs in its own transaction, so a failure rolls back only that
                // account's reversal and accounts already committed stay in the database.
                res += Context.User.BeginTransaction("Initialize");
                if (res.IsSuccess)
                {
                    try
                    {
                        apfeeamount = new decimal(0);
                        // The account is recalculated before its reverse transactions are saved,
                        // and its activity rows are deleted after that. Each step runs only if all
                        // the previous steps succeeded.
                        res += account.Calculate();
                        if (res.IsSuccess)
                        {
                            res += account.SaveReverseTransactions(ref apfeeamount);
                        }
                        if(res.IsSuccess)
                        {
                            res += DeleteAccountActivity(account.AccountKey);
                        }
                        if(res.IsSuccess)
                        {
                            // The totals move once every step for the account has succeeded, but
                            // before the commit result is known.
                            reversalTotal += apfeeamount;
                            accountPenalizedCount += 1;
                            res += Context.User.CommitTransaction("Initialize");
                            // A failed commit ends the whole loop, whatever the schedule key.
                            if (res.HasFailed)
                                break;
                        }
                        else
                        {
                            // The rollback and log-save results are added to res, so the saved log
                            // entry carries the account's failure.
                            res += Context.User.RollBackTransaction("Initialize");

                            res += ProcessLog.Save(
                                    account.AccountKey,
                                    res,
                                    this,
                                    Context.ClonedPenalty.PenaltyKey,
                                    Context.User,
                                    UserExceptionProcessType.PenaltyRun,
                                    Context.ClonedPenalty.Schedule.ScheduleKey);
                            exceptionCount += 1;
                            // With a schedule key of 1 or less, the first failed account ends the
                            // loop and its error is returned. Above 1, the error is cleared so the
                            // next account starts from a fresh Success, and HasErrors later turns
                            // Invoke's result into a warning.
                            if (Context.ClonedPenalty.Schedule.ScheduleKey <= 1)
                                break;
                            else
                            {
                                res = Result.Success;
                                Context.HasErrors = true;
                            }
                        }
                    }
                    catch (Exception er)
                    {
                        // Unlike the failed-result path above, an exception always ends the loop.
                        // It is logged together with the rollback result for that account.
                        res += new Result(typeof(ReversePenaltyTask), (Int64)BatchProcessResultsCodes.NonAuthorizedException, ResultSeverity.Error, er);
                        res += Context.User.RollBackTransaction("Initialize");

                        res += ProcessLog.Save(
                                account.AccountKey,
                                res,
                                this,
                                Context.ClonedPenalty.PenaltyKey,
                                Context.User,
                                UserExceptionProcessType.PenaltyRun,
                                Context.ClonedPenalty.Schedule.ScheduleKey);
                        exceptionCount += 1;
                        break;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Deletes the activities in the AccountActivity table for the specified account with a
        /// line item key of 1, of the penalties that no longer leave a penalty or interest balance
        /// on any line item they charged; a line item left out of a waiver keeps its activity.
        /// </summary>
        /// <param name="accountKey">The account's key identifier.</param>
        /// <returns>A <see cref="Result"/> instance indicating success or failure of the operation.</returns>
        public Result DeleteAccountActivity(int accountKey)
        {
            Result res = Result.Success;
            var dbParams = new DBParameterCollection();
            // The penalty-key condition comes from the cloned penalty and may add its own
            // parameters to dbParams. That is why the collection is created first and passed by
            // reference.
            string query = @" DELETE FROM Billing.AccountActivity WHERE AccountKey = @AccountKey  AND LineItemKey = 1 AND " + Context.ClonedPenalty.GetPenaltyKeyWhereClause(NullDefault.StringDefault, ref dbParams) +
                " AND NOT EXISTS (SELECT 1 FROM Billing.AcctTran Charged WHERE Charged.AccountKey = @AccountKey AND Charged.PenaltyKey = AccountActivity.PenaltyKey" +
                " AND (SELECT SUM(Owed.TranAmt) FROM Billing.AcctTran Owed WHERE Owed.LineItemKey = Charged.LineItemKey AND Owed.TransactionDesignator IN (@DesignatorPenalty, @DesignatorInterest)) > 0)";
            // The designator parameters limit the balance sum to penalty and interest charges. If
            // a line item's such transactions are +25.00 and −25.00, the sum is 0, which is not
            // above zero, so that line item no longer keeps the activity row.
            dbParams.Add(new DBParameter("@AccountKey", Convert.ToInt32(accountKey), System.Data.DbType.Int32));
            dbParams.Add(new DBParameter("@DesignatorPenalty", (int)TransactionDesignator.PenaltyCharge, System.Data.DbType.Int32));
            dbParams.Add(new DBParameter("@DesignatorInterest", (int)TransactionDesignator.InterestCharge, System.Data.DbType.Int32));

            res += DatabaseOperations.ExecuteNonSelectQuery(query, dbParams, Context.ClonedPenalty.UserInfo);

            return res;
        }
        

        private Result ApproveWaivePenalty()
        {
            Result res = Result.Success;

            try
            {
                ProcessLog.Publish("ReversePenaltyTask:ApproveWaivePenalty", "Checking amount for approval.");

                // The adjustment is priced at the total charge of the loaded accounts before the
                // limit check, so LoadAccounts must have run first.
                Context.ClonedPenalty.Adjustment.Amount = Context.Accounts.TotalChargeAmount;

                // CheckValidAmount throws a ResultException rather than returning a failed result,
                // and the catch below turns that exception into an error result.
                if (CheckValidAmount())
                {
                    res += CheckForApproval();
                    if (res.HasFailed)
                    {
                        // No single account is failing here, so FetchAccountKey supplies the first
                        // loaded account's key, or 1 when no accounts are loaded.
                        res += ProcessLog.Save(FetchAccountKey(), res, this, Context.ClonedPenalty.PenaltyKey, Context.User, UserExceptionProcessType.PenaltyRun, Context.ClonedPenalty.Schedule.ScheduleKey);

                        // The same schedule rule applies as in ReversePenalties. If the approval
                        // check itself failed, CheckForApproval has already marked the adjustment
                        // PendingApproval, so reversal is still skipped even after the error is
                        // cleared.
                        if (Context.ClonedPenalty.Schedule.ScheduleKey <= 1)
                        {
                            return res;
                        }
                        else
                        {
                            Context.HasErrors = true;
                            res = Result.Success;
                        }
                    }
                }
                else
                {
                    ProcessLog.Publish("ReversePenaltyTask:ApproveWaivePenalty", "Amount to adjust higher then available approved amount. Process is exiting...");
                    // Exceeding the maximum is an error whatever the schedule key, so
                    // ProcessPenaltyReversals reverses nothing.
                    res += new Result(typeof(ReversePenaltyTask), (Int64)BillingResultCodes.ApprovalAmountExceedsMax, ResultSeverity.Error, "Amount to adjust is higher then available approved amount.");
                }
            }
            catch (Exception er)
            {
                res += new Result(typeof(ReversePenaltyTask), (Int64)BatchProcessResultsCodes.NonAuthorizedException, ResultSeverity.Error, er);
            }
            return res;
        }

        private int FetchAccountKey()
        {
            int accounteKey = 1;
            if (Context.Accounts != null && Context.Accounts.Count > 0)
            {
                accounteKey = Context.Accounts[0].AccountKey;
            }
            return accounteKey;
        }

        private bool CheckValidAmount()
        {
            bool isValidAmount = false;
            Result res = Result.Success;
            
            // The approval link component is created under the penalty's user. Its CheckMaxAmount
            // sets isValidAmount through the ref argument, so this method returns false unless
            // that call sets the value to true.
            IApprovalLinkCollection approvalcollection = ServerApplication.NewComponent<IApprovalLinkCollection>(Context.ClonedPenalty.UserInfo);
            if (approvalcollection != null)
            {
                approvalcollection.LineItemSetup = Context.ClonedPenalty.Adjustment.AdjustmentTypeSetup.LineItemSetupKey;
                res += approvalcollection.CheckMaxAmount(Context.ClonedPenalty.Adjustment.Amount, ref isValidAmount);
            }
            else
            {
                res += new Result(this, (int)BillingResultCodes.ApprovalLinkCollectionNotNull, ResultSeverity.Error, "ApprovalLinkCollection is null in CheckValidAmount()");
            }

            // Every failure, including a missing component, is thrown instead of returned, so
            // callers must wrap this method in a catch.
            if (res.HasFailed)
                throw new ResultException(res);

            return isValidAmount;
        }
        
        private Result CheckForApproval()
        {
            Result res = Result.Success;
            bool RequiresApproval = false;

            // The adjustment type decides from the amount whether approval is needed. A failed
            // check falls to the else branch and leaves the adjustment at PendingApproval.
            res += Context.ClonedPenalty.Adjustment.AdjustmentTypeSetup.CheckForApproval(Context.ClonedPenalty.Adjustment.Amount, ref RequiresApproval);

            if (res.IsSuccess && RequiresApproval == false)
            {
                Context.ClonedPenalty.Adjustment.Status = ApprovalStatus.Approved;
                Context.ClonedPenalty.Adjustment.IsFullyPaid = true;

                // Only an approval reached here is saved. A pending status set in the else branch
                // is kept in memory only.
                if (!Context.ClonedPenalty.IsSubmittedForApproval)
                    res += Context.ClonedPenalty.Adjustment.Add();
                else
                    res += Context.ClonedPenalty.Adjustment.Update();
            }
            else
            {
                Context.ClonedPenalty.Adjustment.Status = ApprovalStatus.PendingApproval;
            }


            return res;
        }
    }
}
