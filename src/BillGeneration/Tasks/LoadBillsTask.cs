/*
 * Rebuilds in-memory Bill objects for each account of the current batch from the bills raised by
 * this bill run. Invoke calls LoadBillsForAccounts, which fetches the run's bills for the whole
 * batch once, filters them per account, and lets PopulateAccountBills append one Bill per row to
 * the account's Bills list. Each account is handled in its own "Initialize" transaction.
 * Per-account failures are saved to the process log and flagged as a system error so the loop
 * continues, while an exception stops it.
 */
using System;
using Welririx.Core;
using System.Data;
using Welririx.Core.BatchProcessing;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Tasks
{
    public class LoadBillsTask : BillGenerationTask
    {
        /// <summary>
        /// Parameterless c'tor required to deserialize this object properly.
        /// </summary>
        public LoadBillsTask()
        {
        }

        public LoadBillsTask(BillGenerationContext context, AccountList accounts)
            : base(context, accounts)
        {
        }

        /// <summary>
        /// A failed result is logged through Context, and an exception becomes error 2519999;
        /// success is replaced by the collected warnings before being added to
        /// LastInvocationResult.
        /// </summary>
        public override void Invoke()
        {
            Result invocationResult = Result.Success;

            if (!IsHalting)
            {
                try
                {
                    invocationResult += LoadBillsForAccounts();
                    if (invocationResult.HasFailed)
                        Context.LogException(invocationResult, this);
                }
                catch (Exception ex)
                {
                    invocationResult += new Result(this, 2519999, ResultSeverity.Error, ex);
                    Context.LogException(invocationResult, this);
                }

                if (invocationResult.IsSuccess)
                    invocationResult = ProcessHelper.GetWarningResult();
            }

            LastInvocationResult += invocationResult;
        }

        /// <summary>
        /// Loads the bills of all account in the account list.
        /// Note that this function will try to load bills for all the account loaded in the initialize phase.
        /// The bills that will be loaded are those raised by this bill run.
        /// </summary>
        /// <returns></returns>
        private Result LoadBillsForAccounts()
        {
            Result invocationResult = Result.Success;
            // Bills for the whole batch, from LastRecordStart. When there are none, no account is
            // touched and success is returned.
            DataSet bills = Context.AccountManager.GetAccountBillsList(Context.ClonedBillRun, this.Accounts.LastRecordStart);
            if (invocationResult.IsSuccess && bills.Tables[0].Rows.Count > 0)
            {
                DataView billsView = bills.Tables[0].DefaultView;
                DataTable filteredBills;
                // Walks the whole Accounts list, not only EligibleAccounts, opening one
                // transaction per account.
                foreach (Account account in Accounts)
                {
                    if (IsHalting) { break; }
                    invocationResult += Context.User.BeginTransaction("Initialize");

                    if (invocationResult.IsSuccess)
                    {
                        try
                        {
                            billsView.RowFilter = "ACCOUNTKEY = " + account.AccountKey;
                            if (billsView.Count > 0)
                            {
                                filteredBills = billsView.ToTable();
                                invocationResult += PopulateAccountBills(filteredBills, account);
                            }

                            if (invocationResult.IsSuccess)
                                invocationResult += Context.User.CommitTransaction("Initialize");
                            // A failure is rolled back, saved against the account and flagged as a
                            // system error, then reset so that the next account still runs.
                            if (invocationResult.HasFailed)
                            {
                                invocationResult += Context.User.RollBackTransaction("Initialize");
                                invocationResult += ProcessLog.Save(account.AccountKey, invocationResult, this,
                                    Context.ClonedBillRun.BillRunKey, Context.User, UserExceptionProcessType.BILLRUN,
                                    Context.ClonedBillRun.Schedule.ScheduleKey);
                                BillGenerationContext.HasSystemError = true;
                                invocationResult = Result.Success;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Unlike a failed result, an exception stops the loop, and its result,
                            // chained with the rollback and save results, is returned as a
                            // failure.
                            invocationResult += new Result(typeof(LoadBillsTask), 2519999, ResultSeverity.Error, ex);
                            invocationResult += Context.User.RollBackTransaction("Initialize");
                            invocationResult += ProcessLog.Save(account.AccountKey, invocationResult, this,
                            Context.ClonedBillRun.BillRunKey, Context.User, UserExceptionProcessType.BILLRUN,
                            Context.ClonedBillRun.Schedule.ScheduleKey);
                            break;
                        }
                    }
                    else
                    {
                        // Reached when the transaction could not begin; the account gets no bills,
                        // and the loop moves on with a clean result.
                        invocationResult += ProcessLog.Save(account.AccountKey, invocationResult, this,
                            Context.ClonedBillRun.BillRunKey, Context.User, UserExceptionProcessType.BILLRUN,
                            Context.ClonedBillRun.Schedule.ScheduleKey);
                        BillGenerationContext.HasSystemError = true;
                        invocationResult = Result.Success;
                    }
                }
            }
            return invocationResult;
        }

        #region Populate Account Bills
        /// <summary>
        /// Appends one Bill per row, using the bill type named by the row's own BillTypeKey. It
        /// never adds a failure, so it always returns success.
        /// </summary>
        private Result PopulateAccountBills(DataTable billsTable, Account account)
        {
            Result invocationResult = Result.Success;

            int billTypeKey;
            Bill newBill;
            int previousBillKey;

            // Go through each of the retrieved bills.
            foreach (DataRow row in billsTable.Rows)
            {
                if (IsHalting) { break; }

                // Create a new Bill object.
                billTypeKey = Converter.CastToInt(row["BillTypeKey"]);
                newBill = new Bill(BillGenerationContext.GetBillType(billTypeKey, Context.ClonedBillRun), account);
                newBill.BillKey = Converter.CastToInt(row["BILLKEY"]);
                newBill.BatchIdentifier = Converter.CastToInt(row["BatchIdentifier"]);

                // Set the previous bill number.
                // If no previous bill, set it to 1.
                previousBillKey = Converter.CastToInt(row["PreviousBillKey"]);
                // A previous bill key of 0 or below becomes 1, while a key of 5 stays 5.
                newBill.PreviousBillKey = previousBillKey > 0 ? previousBillKey : 1;

                account.Bills.Add(newBill);
            }

            return invocationResult;
        }
        #endregion

    }
}
