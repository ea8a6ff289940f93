/*
 * Saves the accounts of one batch, with their bills and bill items, in a single save call and then
 * updates run totals. Invoke calls SaveAllBills when Accounts is set. On SQL Server the save runs
 * in a named transaction begun inside the provider's retry wrapper and committed or rolled back
 * afterwards; other vendors get no explicit transaction here. After a successful save, the
 * principal totals of eligible bills not listed as failures are added to the context, and the
 * processed and exception counts go to the statistics.
 */
using System;
using System.Linq;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Core;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.Data;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Tasks
{
    /// <summary>
    /// This class is derived from BillGenerationTask(), and provides the logic for the Calculation and Saving
    /// of the Billing Accounts, Bills, and Bill Items and all it's Helper functions.
    /// </summary>
    public class SaveAccountBillTask : BillGenerationTask
    {
        #region Constructors

        /// <summary>
        /// Инициализирует новый экземпляр класса 'SaveAccountBillTask'.
        /// </summary>
        public SaveAccountBillTask() { }

        public SaveAccountBillTask(BillGenerationContext context, AccountList accounts) : base(context, accounts) { }

        #endregion Constructors

        #region BatchTaskProcessBase

        /// <summary>
        /// A successful outcome is replaced by ProcessHelper.GetWarningResult(), and the outcome is
        /// added to LastInvocationResult rather than overwriting it.
        /// </summary>
        public override void Invoke()
        {
            Result result = Result.Success;
            if (!IsHalting)
            {
                try
                {
                    if (Accounts != null)
                    {
                        result += SaveAllBills();
                    }
                }
                catch (Exception ex)
                {
                    result += new Result(this, (Int64)BillGenerationMessages.ExceptionWithClassName,
                                        ResultSeverity.Severe, ex);
                    Context.LogException(result, this);
                }        
                if(result.IsSuccess)
                {
                    result = ProcessHelper.GetWarningResult();
                }
            }
            LastInvocationResult += result;
        }
        #endregion

        #region Driver

        private Result SaveAllBills()
        {
            var result = Result.Success;
            {
                // Only SQL Server uses the explicit BillTransaction; this one flag gates begin,
                // commit and rollback, so they stay paired.
                var usesTransactions = Context.User.GetProvider().PlatformVendor == PlatformVendor.SqlServer;
                //All Headers and Lines must be saved together and atomically
                try
                {
                    // Each attempt begins the transaction and then calls Accounts.Save; Save is
                    // skipped when the begin fails.
                    Result saveResults = Context.User.GetProvider().ExecuteWithRetry(() =>
                                                                                         {
                                                                                             Result innerResults = Result.Success;
                                                                                             if (usesTransactions)
                                                                                             {
                                                                                                 innerResults +=
                                                                                                     Context.User.BeginTransaction(
                                                                                                         "BillTransaction");
                                                                                             }
                                                                                             if (innerResults.IsSuccess)
                                                                                             {
                                                                                                 innerResults +=
                                                                                                     Accounts.Save(
                                                                                                         Context.User);
                                                                                             }
                                                                                             return innerResults;
                                                                                         });
                    result += saveResults;
                    if(result.IsSuccess)
                    {
                        // The commit happens only after the retry wrapper has returned a
                        // successful save result.
                        if (usesTransactions)
                        {
                            result += Context.User.CommitTransaction("BillTransaction");
                        }
                        if (result.IsSuccess)
                        {
                            // Bills recorded in BillFailures are left out, so failed bills add
                            // nothing to the principal total. Example: eligible bills of 50 and
                            // 70, with the 70 bill failed, add 50.
                            foreach (Bill bill in Accounts.AllEligibleBills.Except(BillGenerationContext.BillFailures))
                            {
                                BillGenerationContext.IncrementPrincipalTotal(bill.PrincipalTotalAmount);
                            }
                        }
                    }else
                    {
                        if (usesTransactions)
                        {
                            result += Context.User.RollBackTransaction("BillTransaction");
                        }
                    }
                    // Statistics are counted whether the save succeeded or failed, but not when an
                    // exception is thrown.
                    Context.Statistics.IncrementAccountsProcessed(Accounts.NumberBillsProcessed);
                    Context.Statistics.IncrementBillsInException(Accounts.NumberBillExceptions);
                }
                catch (Exception ex)
                {
                    // An exception rolls back the SQL Server transaction and is logged here as a
                    // severe result.
                    if (usesTransactions)
                    {
                        result += Context.User.RollBackTransaction("BillTransaction");
                    }
                    result += new Result(0, ResultSeverity.Severe, "SaveAccountBillTask failed", ex);
                    Context.LogException(result, this);
                }
            }
            return result;
        }
        #endregion
    }
}
