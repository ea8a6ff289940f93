/*
 * Sets the final-bill flag on accounts once a bill run has posted. Unless the task is halting or
 * posting was aborted, Invoke flags accounts that have a posted bill in this run and an account
 * status of 'F'. It uses an Oracle or SQL Server statement, chosen by the run's IsSQLServer
 * setting. When the update succeeds, OnAfterInvoke records the FINAL_BILL activity.
 */
#region

using System;
using System.Text;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.Business;
using Welririx.Core.Data;

#endregion

namespace Welririx.Billing.BatchProcesses.BillGeneration.Tasks
{
    public class FinalizeAccountsTask : WelririxContextTask
    {
        #region Public Properties

        /// <summary>
        /// Hides the base Context with a typed view; because of the as-cast, it returns null when
        /// the base context is of any other type.
        /// </summary>
        public new BillGenerationContext Context
        {
            get { return base.Context as BillGenerationContext; }
            set { base.Context = value; }
        }

        #endregion

        #region Public Methods

        public FinalizeAccountsTask()
        {
        }

        public FinalizeAccountsTask(BillGenerationContext context)
            : base(context)
        {
        }

        public override void Invoke()
        {
            Result result = Result.Success;
            if (!IsHalting)
            {
                try
                {
                    // When posting was aborted nothing is updated, and the task still ends with a
                    // success result.
                    if (!Context.ClonedBillRun.IsAbortPosting)
                    {
                        result += UpdateFinalAccounts();
                    }

                    if (result.HasFailed)
                    {
                        Context.LogException(result, this);
                    }
                }
                catch (Exception exception)
                {
                    result += new Result(this, ResultCode.GenericHasException, ResultSeverity.Error, exception);
                    Context.LogException(result, this);
                }
            }

            // Assigned rather than added, so each invocation replaces the previous result, which
            // OnAfterInvoke then checks.
            LastInvocationResult = result;
        }

        public override void OnAfterInvoke(object source, BatchTaskEventArgs e)
        {
            if (LastInvocationResult.IsSuccess)
            {
                Context.Statistics.ManageActivity(TaskStarted, NullDefault.DateTimeDefault,
                    BillRunActivityType.FINAL_BILL);
            }

            base.OnAfterInvoke(source, e);
        }

        #endregion

        #region Private Methods

        private Result UpdateFinalAccounts()
        {
            var result = Result.Success;

            ProcessLog.Publish(ProcessLog.BillRunLog, this, "Updating Account Final Bill Flag...");

            if (!Context.ClonedBillRun.IsSQLServer)
            {
                result += UpdateAccountFinalBillOracle();
            }
            else
            {
                result += UpdateAccountFinalBillSql();
            }

            return result;
        }

        /// <summary>
        /// Oracle form. EXISTS limits the update to accounts with a posted bill in this run and
        /// status 'F', with both flags compared case-insensitively through UPPER. For those rows
        /// the correlated select yields 'Y', and NVL falls back to 'N' when it returns nothing. All
        /// other accounts keep their flag.
        /// </summary>
        public Result UpdateAccountFinalBillOracle()
        {
            var returnVal = Result.Success;
            var commandText = new StringBuilder();

            // The run key is bound as an Int32 parameter rather than written into the command
            // text.
            var paramters = new DBParameterCollection
                {
                    new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, System.Data.DbType.Int32)
                };

            commandText.Append(" UPDATE BILLING.Account Account SET (FINALBILLFLAG) = ");
            commandText.Append(" ( NVL( (SELECT 'Y' FROM Billing.BILL Bill WHERE Bill.AccountKey=Account.AccountKey ");
            commandText.Append(" and BILL.BillRunKey=@BillRunKey ");
            commandText.Append(" AND UPPER(Bill.PostedFlag)='Y' AND UPPER(AccountStatus) = 'F'), 'N' ) ) ");
            commandText.Append(" WHERE EXISTS ( SELECT Bill.AccountKey FROM Billing.BILL Bill ");
            commandText.Append(" WHERE Bill.AccountKey=Account.AccountKey AND UPPER(Bill.PostedFlag)='Y' ");
            commandText.Append(" and BILL.BillRunKey=@BillRunKey ");
            commandText.Append(" AND UPPER(AccountStatus) = 'F' ) ");

            returnVal += DatabaseOperations.ExecuteNonSelectQuery(commandText.ToString(),
                paramters, Context.User);

            return returnVal;
        }

        /// <summary>
        /// SQL Server form. It joins each account to this run's bills and sets 'Y' where the bill
        /// is posted and the account status is 'F'. It compares the flags without UPPER and leaves
        /// all other accounts untouched.
        /// </summary>
        public Result UpdateAccountFinalBillSql()
        {
            var returnVal = Result.Success;
            var commandText = new StringBuilder();

            var paramters = new DBParameterCollection
                {
                    new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, System.Data.DbType.Int32)
                };

            commandText.Append(" UPDATE BILLING.ACCOUNT SET FINALBILLFLAG = 'Y' ");
            commandText.Append(
                " FROM BILLING.ACCOUNT Account INNER JOIN Billing.BILL Bill ON Bill.AccountKey=Account.AccountKey ");
            commandText.Append(" WHERE BILL.BillRunKey=@BillRunKey ");
            commandText.Append(" AND Bill.PostedFlag='Y' AND Account.AccountStatus = 'F' ");

            returnVal += DatabaseOperations.ExecuteNonSelectQuery(commandText.ToString(),
                paramters, Context.User);

            return returnVal;
        }

        #endregion
    }
}
