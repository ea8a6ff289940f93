/*
 * Copies bill-generation progress from the shared context statistics into the database. Invoke
 * reloads the cloned bill run, writes activity rows through ManageBillRunActivity when any are
 * recorded, and then calls UpdateProcessProgress. UpdateProcessProgress works inside one
 * transaction: it applies logged phase events to the bill run's flags, raises its counts, computes
 * the average bills per minute and the principal total, and saves the bill run. Each activity
 * entry is inserted on first sight and updated afterwards, as tracked by its IsUpdate flag. After
 * each invocation the caches of BillGenerationContext and ProcessHelper are reset.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Welririx.Billing.BatchProcesses.BillGeneration.Statistics;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.Data;
using Welririx.Resources;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Tasks
{
    /// <summary>
    /// This class gets the updated statics from the Generation Task and updates the same to database 
    /// periodically.
    /// </summary>
    public class StatisticTask : WelririxContextTask
    {
        #region Constructors
        /// <summary>
        /// Default constructor
        /// </summary>
        public StatisticTask()
        {
        }

        /// <summary>
        /// Overloaded constructor which takes GenerationContext as Parameter
        /// </summary>
        /// <param name="context">Bill Generation Context</param>
        public StatisticTask(BillGenerationContext context)
            : base(context)
        {
        }
        #endregion

        #region Methods

        #region Public/Protected

        /// <summary>
        /// Method Responsible for Fetching statistics from Context and updation
        /// the same in Database
        /// </summary>
        public override void Invoke()
        {
            // Only a thrown exception changes this value. Failures collected in opResult are
            // logged below, but LastInvocationResult still ends as Success.
            Result result = Result.Success;
            try
            {
                Result opResult = Result.Success;

                // Fetch the Updated Bill Run Object
                opResult += Context.ClonedBillRun.Load();

                // The progress update runs only when the bill run was loaded successfully.
                if (opResult.IsSuccess)
                {
                    // Activity writing is skipped when no entries are recorded, but progress is
                    // still saved.
                    if (Context.Statistics.ActivityEntries.Count > 0)
                    {
                        // Manage Bill Run Activity Time
                        opResult += ManageBillRunActivity();
                    }

                    // Update Bill Run Progress in Database
                    opResult += this.UpdateProcessProgress();
                }

                if (opResult.HasFailed)
                {
                    Context.LogException(opResult, this);
                }
            }
            catch (Exception lastException)
            {
                // Any exception from loading, activity writing or progress updating is wrapped as
                // a severe error and becomes the invocation result.
                result += new Result(this, 2519999L, ResultSeverity.SevereError, lastException);
            }
            this.LastInvocationResult = result;
        }

        private Result ManageBillRunActivity()
        {
            Result result = Result.Success;
            // The loop holds the dictionary's own lock, so code that locks the same object cannot
            // change the entries while they are written.
            lock (Context.Statistics.ActivityEntries)
            {
                foreach (BillRunActivity activity in Context.Statistics.ActivityEntries.Values)
                {
                    // An entry without a start time, still at the NullDefault sentinel, takes this
                    // task's start time. The value stays on the entry, so later passes reuse it.
                    if (activity.StartDateTime == NullDefault.DateTimeDefault)
                        activity.StartDateTime = this.TaskStarted;

                    // The first pass inserts a row and then marks the entry. Every later pass
                    // updates that row instead of inserting a duplicate for the same activity.
                    if (activity.IsUpdate)
                        result += UpdateBillRunActivity(activity.StartDateTime, activity.StopDateTime, activity.ActivityType);
                    else
                    {
                        result += InsertBillRunActivity(activity.StartDateTime, activity.StopDateTime, activity.ActivityType);
                        activity.IsUpdate = true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Inserts one activity row for the current bill run, recording the user's employee id, the
        /// activity type, the start and stop times, the user name and the current average bills per
        /// minute.
        /// </summary>
        private Result InsertBillRunActivity(DateTime startDateTime, DateTime stopDateTime, BillRunActivityType activityType)
        {
            Result result = Result.Success;
            StringBuilder query = new StringBuilder();
            int billRunActivityKey = NullDefault.IntDefault;
            DBParameterCollection param = new DBParameterCollection();

            // Off SQL Server, the key comes from GetOraclePrimaryKey and is written explicitly. On
            // SQL Server, both the key column and its parameter are left out, so the column list
            // and the value list below must follow these same checks.
            if (!Context.ClonedBillRun.IsSQLServer)
            {
                result += DatabaseOperations.GetOraclePrimaryKey("BillRunActivity", Context.User, ref billRunActivityKey);
                param.Add(new DBParameter("@BillRunActivityKey", billRunActivityKey, DbType.Int32));
            }
            param.Add(new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32));
            param.Add(new DBParameter("@EmployeeId", Context.User.Employee.EmployeeID, DbType.String));
            param.Add(new DBParameter("@ActivityType", (int)activityType, DbType.Int32));
            // Sentinel dates are sent as database null rather than as the sentinel value itself.
            if (!startDateTime.Equals(NullDefault.DateTimeDefault))
            {
                param.Add(new DBParameter("@StartDateTime", startDateTime, DbType.DateTime));
            }
            else
            {
                param.Add(new DBParameter("@StartDateTime", DBNull.Value, DbType.DateTime));
            }
            if (!stopDateTime.Equals(NullDefault.DateTimeDefault))
            {
                param.Add(new DBParameter("@StopDateTime", stopDateTime, DbType.DateTime));
            }
            else
            {
                param.Add(new DBParameter("@StopDateTime", DBNull.Value, DbType.DateTime));
            }
            // The non-flagged rate is used here, so time before a resume is never added.
            param.Add(new DBParameter("@AvgBillsPerMinute", CalculateAverageBillsPerMinute(), DbType.Double));

            param.Add(new DBParameter("@AddedBy", Context.User.UserName, DbType.String));

            query.Append(" INSERT INTO BILLING.BILLRUNACTIVITY (");
            if (!Context.ClonedBillRun.IsSQLServer)
            {
                query.Append("BILLRUNACTIVITYKEY, ");
            }
            query.Append(" BILLRUNKEY,ACTIVITYRUNBY,ACTIVITYTYPE,STARTDTTM,STOPDTTM,AVERAGEBILLSPERMINUTE,ADDBY )");
            query.Append(" VALUES (");
            if (!Context.ClonedBillRun.IsSQLServer)
            {
                query.Append(" @BillRunActivityKey,");
            }
            query.Append(" @BillRunKey,@EmployeeId,@ActivityType,@StartDateTime,@StopDateTime,@AvgBillsPerMinute,@AddedBy )");

            result += DatabaseOperations.ExecuteNonSelectQuery(query.ToString(), param, Context.User);
            return result;
        }

        /// <summary>
        /// Update existing Bill Run Activity in database
        /// </summary>
        /// <param name="startDateTime">Start Date and Time</param>
        /// <param name="stopDateTime">Stop Date and Time</param>
        /// <param name="activityType">Activity Type</param>
        /// <returns>success or fail</returns>
        public Result UpdateBillRunActivity(DateTime startDateTime, DateTime stopDateTime, BillRunActivityType activityType)
        {
            Result result = Result.Success;

            DBParameterCollection param = new DBParameterCollection();
            // A stop time still at the sentinel is written as null. This keeps the row matchable
            // by the IS NULL filter on the next update.
            if (stopDateTime.Equals(NullDefault.DateTimeDefault))
            {
                param.Add(new DBParameter("@StopDateTime", DBNull.Value, DbType.DateTime));
            }
            else
            {
                param.Add(new DBParameter("@StopDateTime", stopDateTime, DbType.DateTime));
            }
            param.Add(new DBParameter("@AvgBillsPerMinute", CalculateAverageBillsPerMinute(), DbType.Double));
            param.Add(new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32));
            param.Add(new DBParameter("@ActivityType", (int)activityType, DbType.Int32));

            // Only the open row, the one with a null STOPDTTM, for this run and activity type is
            // changed, and its start time is left alone. Once a stop time has been written, later
            // updates for that type match no row.
            string query = @" UPDATE BILLING.BILLRUNACTIVITY SET STOPDTTM=@StopDateTime, AVERAGEBILLSPERMINUTE=@AvgBillsPerMinute " +
                          @" WHERE BILLRUNKEY=@BillRunKey AND ACTIVITYTYPE=@ActivityType " +
                          @" AND STOPDTTM IS NULL ";
            result += DatabaseOperations.ExecuteNonSelectQuery(query, param, Context.User);
            return result;
        }

        /// <summary>
        /// Applies each logged phase event to the cloned bill run's flags, in log order. Nothing is
        /// written to the database here; the flags are saved by the Update call in
        /// UpdateProcessProgress. Events not handled by the switch leave the flags unchanged.
        /// </summary>
        private Result UpdatePhaseStatus(BillRunPhaseStatus[] statusLogs)
        {
            Result result = Result.Success;
            foreach (BillRunPhaseStatus status in statusLogs)
            {
                switch (status)
                {
                    case BillRunPhaseStatus.BillRunProcessingStart:
                        {
                            Context.ClonedBillRun.IsProcessing = true;
                        }
                        break;
                    case BillRunPhaseStatus.BillRunProcessingEnd:
                        {
                            Context.ClonedBillRun.IsProcessing = false;
                        }
                        break;
                    case BillRunPhaseStatus.InitializationPhaseEnd:
                        {
                            Context.ClonedBillRun.IsInitializePhase = true;
                        }
                        break;
                    case BillRunPhaseStatus.GeneratePhaseEnd:
                        {
                            Context.ClonedBillRun.IsCalculating = false;
                            Context.ClonedBillRun.IsCalculated = true;
                        }
                        break;
                    case BillRunPhaseStatus.PostingEnd:
                        {
                            Context.ClonedBillRun.IsPosting = false;
                            bool allBillsPosted = NullDefault.BoolDefault;
                            // IsPosted comes only from the database check. A failed check leaves
                            // it false while IsPosting is still cleared.
                            result += IsBillsOfBillRunPosted(ref allBillsPosted);
                            Context.ClonedBillRun.IsPosted = allBillsPosted;
                        }
                        break;
                    case BillRunPhaseStatus.RefreshBillBalancesEnd:
                        {
                            Context.ClonedBillRun.IsRefreshBillBalances =false;
                        }
                        break;
                    case BillRunPhaseStatus.RefreshBillMailInfoEnd:
                        {
                            Context.ClonedBillRun.IsRefreshBillMailToInfo = false;
                        }
                        break;

                    case BillRunPhaseStatus.OutputEnd:
                        {
                            Context.ClonedBillRun.IsOutputting = false;
                        }
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Sets allBillsPosted to true only when every row returned holds zero. The first count
        /// is unposted bills of this run; the second is user exceptions of severity 1 and process
        /// type 1 raised for this run.
        /// </summary>
        private Result IsBillsOfBillRunPosted(ref bool allBillsPosted)
        {
            Result result = Result.Success;
            StringBuilder queryString = new StringBuilder();
            DataSet dsLoadBillCount = new DataSet();
            // Starts false, so a failed query or an empty result reports the run as not posted.
            allBillsPosted = false;

            // Fetch the Bill Count of the BillRun has been Posted
            queryString.Append(" SELECT Count(*) FROM BILLING.BILL Bill  ");
            // The comparison of PostedFlag with 'N' is rendered by the current provider's dialect.
            queryString.Append(" WHERE Bill.BillRunKey=" + Context.ClonedBillRun.BillRunKey +
                " AND " + this.Context.ClonedBillRun.GetProvider().Dialect.RenderUpperExpression("Bill.PostedFlag", "'N'") + " ");

             // UNION ALL keeps both counts as separate rows, even when they are equal.
             queryString.Append(" UNION ALL ");

             queryString.Append(" SELECT Count(*) FROM CORE_BATCHPROCESSING.USEREXCEPTION UserException ");
             queryString.Append(" INNER JOIN BILLING.ACCOUNT Account ON Account.AccountKey = UserException.AccountKey ");
             queryString.Append(" INNER JOIN CORE_BATCHPROCESSING.BATCHPROCESSEXCEPTION BatchProcessException ");
             queryString.Append(" ON (BatchProcessException.BatchProcessExceptionKey = UserException.BatchProcessExceptionKey ");
             queryString.Append(" AND BatchProcessException.SeverityLevel = 1) ");
             queryString.Append(" INNER JOIN CORE_BATCHPROCESSING.USEREXCEPTIONCODE UserExceptionCode ");
             queryString.Append(" ON (UserExceptionCode.UserExceptionCodeKey = BatchProcessException.UserExceptionCodeKey AND UserExceptionCode.ProcessType = 1) ");
             queryString.Append(" WHERE UserException.RUNKEY=" + Context.ClonedBillRun.BillRunKey);


            result += DatabaseOperations.ExecuteSelectQuery(queryString.ToString(), Context.User, ref dsLoadBillCount);

            if ((result.IsSuccess) && (dsLoadBillCount.Tables.Count > 0) && (dsLoadBillCount.Tables[0].Rows.Count > 0))
            {
                int billCount = 0;
                // Both counts must be zero. For example, 0 unposted bills and 2 matching
                // exceptions sum to 2, so allBillsPosted stays false.
                foreach (DataRow countRow in dsLoadBillCount.Tables[0].Rows)
                    billCount += Converter.CastToInt(countRow[0]);
                if (billCount == 0)
                    allBillsPosted = true;
            }
            return result;
        }
        
        private Result UpdateProcessProgress()
        {
            Result result = Result.Success;
            // The phase flags, counts, totals and the bill run update all go into one transaction
            // that is committed or rolled back at the end.
            result += Context.User.BeginTransaction("UpdateProcessProgress");
            if (result.IsSuccess)
            {
                BillRunPhaseStatus[] statusLogs = Context.Statistics.GetPhaseStatusLog();
                if (statusLogs.Length > 0)
                {
                    // The log is cleared only after every status was applied without failure.
                    result += UpdatePhaseStatus(statusLogs);
                    if (result.IsSuccess)
                        Context.Statistics.ClearPhaseStatusLog();
                }
                // Counts only move upward. If the statistics hold 40 processed accounts but the
                // bill run already records 50, the stored 50 is kept and the average is not
                // recomputed.
                if (Context.Statistics.TotalAccountsProcessed > Context.ClonedBillRun.NumberOfBillsInRun)
                {
                    Context.ClonedBillRun.NumberOfBillsInRun = Context.Statistics.TotalAccountsProcessed;
                    // This uses the flagged variant, which in resume mode adds the time taken
                    // before the resume.
                    Context.ClonedBillRun.RunAverageBPM = CalculateAverageBillsPerMinute(true);
                }

                if (Context.Statistics.TotalBillsInException > Context.ClonedBillRun.NumberOfExceptions)
                {
                    Context.ClonedBillRun.NumberOfExceptions = Context.Statistics.TotalBillsInException;
                }
                // On completion, the principal total is summed from the run's bills. A failure
                // there arrives as a ResultException and becomes a failed result, which leads to
                // the rollback below.
                if (Context.Statistics.IsComplete)
                {
                    try
                    {
                        Context.ClonedBillRun.PrincipalTotal = GetPrincipalAmount();
                    }
                    catch (ResultException principalException)
                    {
                        result += new Result(this, 2519999L, ResultSeverity.SevereError, principalException);
                    }
                }
                else if ((Context.Statistics.TotalAccountsConsidered > 0) &&
                    (Context.ClonedBillRun.TotalNumberOfBills == 0))
                {
                    Context.ClonedBillRun.TotalNumberOfBills = Context.Statistics.TotalAccountsConsidered;
                }
                result += Context.ClonedBillRun.Update();
            }
            // A failure anywhere above, including BeginTransaction itself, goes to the rollback.
            // The extra severe result carries the collected descriptions.
            if (result.IsSuccess)
            {
                result += Context.User.CommitTransaction("UpdateProcessProgress");
            }
            else
            {
                result += Context.User.RollBackTransaction("UpdateProcessProgress");
                result += new Result(2519999L, ResultSeverity.SevereError, "Error occurred in Statistics::UpdateProcessProgress()." + result.Description);
            }
            return result;
        }

        private decimal GetPrincipalAmount()
        {
            Result result = Result.Success;
            decimal principalAmount = NullDefault.DecimalDefault;
            DBParameter principalTotalNullDefault;
            DBParameterCollection getPrincipalAmountParams = new DBParameterCollection()
                                                                 {
                                                                     new DBParameter("@BillRunKey",Context.ClonedBillRun.BillRunKey, DbType.Int32)
                                                                 };

            // GetNullFunc builds the vendor-specific null substitution around the SUM, with a
            // default of 0. It also outputs the @PrincipalTotal parameter, which must be added to
            // the collection before the query runs.
            string qryGetPrincipalAmount = @" SELECT " + HelperMethods.GetNullFunc(Context.ClonedBillRun.GetProvider().PlatformVendor, "SUM(PrincipalTotalAmount)", 0, "@PrincipalTotal", out principalTotalNullDefault) + @" AS BillRunPrincipalTotal FROM BILLING.BILL WHERE BillRunKey=@BillRunKey ";
            getPrincipalAmountParams.Add(principalTotalNullDefault);

            DataSet ds = new DataSet();
            result += DatabaseOperations.ExecuteSelectQuery(qryGetPrincipalAmount, getPrincipalAmountParams, Context.User, ref ds);

            // Because the method returns the amount rather than a Result, a failed query is thrown
            // as a ResultException for the caller to catch.
            if (result.IsSuccess && ds.Tables[0] != null)
            {
                principalAmount = Converter.ConvertToDecimal(ds.Tables[0].Rows[0][0]);
            }
            else
            {
                throw new ResultException(result);
            }
            return principalAmount;
        }

        private double CalculateAverageBillsPerMinute()
        {
            return CalculateAverageBillsPerMinute(false);
        }


        /// <summary>
        /// Works out bills per minute from the processed-account count and the seconds elapsed
        /// since the bill run's generate date. For example, 600 accounts over 300 seconds gives 2
        /// per second, which becomes 120 per minute.
        /// </summary>
        private double CalculateAverageBillsPerMinute(bool isCalculateBPMforSaveBillTask)
        {
            double averageBPM;
            DateTime currentDateTime = DateTime.Now;
            TimeSpan totalSeconds = new TimeSpan(currentDateTime.Ticks - Context.ClonedBillRun.BillGenerateDate.Ticks);
           
            double diff2 = totalSeconds.TotalSeconds;
           

            if (Context.ClonedBillRun.IsResumeMode)
            {
                if (isCalculateBPMforSaveBillTask)
                {
                    // Only in resume mode, and only when the flag is set, is the time taken before
                    // the resume added to the elapsed span.
                    diff2 = diff2 + Context.Statistics.TimeTakenBeforeResume;

                }
                
            }

            // A zero or negative span uses the processed count itself as the per-second rate.
            if (diff2 > 0)
            {
                averageBPM = (Context.Statistics.TotalAccountsProcessed / diff2);
            }
            else
            {
                averageBPM = Context.Statistics.TotalAccountsProcessed;
            }
            // Math.Round with no mode rounds a midpoint to the even neighbour, so a rate of 2.5
            // per minute rounds to 2.
            double averageBPMPerMinute = Math.Round(averageBPM * 60, 0);
            // Any progress reports at least 1. For example, 1 account over 600 seconds is 0.1 per
            // minute, which rounds to 0 and is raised to 1.
            if (Context.Statistics.TotalAccountsProcessed > 0 && averageBPMPerMinute == 0)
            {
                averageBPMPerMinute = 1;
            }
            // The value is cast to int and widened back to double, so callers always get a whole
            // number.
            return Converter.CastToInt(averageBPMPerMinute);
        }
        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Gets/ Sets Context for the Task
        /// </summary>
        public new BillGenerationContext Context
        {
            get
            {
                // The as cast yields null when the base context is not a BillGenerationContext.
                return base.Context as BillGenerationContext;
            }

            set
            {
                base.Context = value;
            }
        }

        #endregion

        #region Event handlers for custom actions
        /// <summary>
        /// The method is used to clear the Dictionary objects. 
        /// </summary>
        /// <param name="source">Source Object</param>
        /// <param name="e">Event arguments</param>
        public override void OnAfterInvoke(object source, BatchTaskEventArgs e)
        {
            // Both caches are cleared after every invocation, so the next run starts from fresh
            // data.
            BillGenerationContext.ResetCache();
            ProcessHelper.ResetCache();
        }
        #endregion
    }
}
