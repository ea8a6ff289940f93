/*
 * Schedules correspondence for the milestones recorded in a run's delinquency history. Invoke runs
 * a grouped query that returns one row per distinct milestone key, correspondence process setup
 * key and perform-on value for the run. For each row it loads that setup and schedules a
 * correspondence carrying the run and milestone as XML parameters. A row that fails to load or
 * schedule is saved to the process log and processing goes on, ending with a warning, while an
 * exception in a row stops the loop and fails the task. The query column and caller moniker both
 * depend on whether the process type is the collection delinquency entry run.
 */
using System;
using System.Data;
using Welririx.Core;
using Welririx.Core.Data;
using Welririx.Core.BatchProcessing;
using Welririx.Core.BatchManager.BatchTasks;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.Tasks
{
    public class ScheduleCorrespondanceTask : WelririxContextTask
    {
        /// <summary>
        /// The generation context under which the task is running.
        /// </summary>
        protected DelinquencyContext Context
        {
            get { return (DelinquencyContext)base.Context; }
            set { base.Context = value; }
        }

        /// <summary>
        /// Constructor for the object.
        /// </summary>
        public ScheduleCorrespondanceTask(DelinquencyContext context)
        {
            Context = context;
        }

        /// <summary>
        /// Starts the task.
        /// </summary>
        public override void Invoke()
        {
            Result result = Result.Success;
            if (!IsHalting)
            {
                // One setup component is reused for every row; its key is reassigned and it is
                // reloaded before each scheduling call.
                Core.Correspondence.ICorrespondenceProcessSetup correspondenceProcessSetup = ServerApplication.NewComponent<Core.Correspondence.ICorrespondenceProcessSetup>();
                // Records that a row failure was logged without stopping the loop.
                bool hasComponentError = false;
                DataSet _historyMilestonesDataSet = new DataSet();


                result += GetDelinquencyHistoryMilestones(ref _historyMilestonesDataSet);
                // Rows are read only when the query succeeded and its first table has at least one
                // row; an empty history ends with success.
                if (result.IsSuccess && _historyMilestonesDataSet.Tables[0].Rows.Count > 0)
                {
                    foreach (DataRow milestone in _historyMilestonesDataSet.Tables[0].Rows)
                    {
                        try
                        {
                            correspondenceProcessSetup.CorrespondenceProcessSetupKey = Convert.ToInt32(milestone["CORRPROCESSSETUPKEY"]);
                            Result loadResult = correspondenceProcessSetup.LoadByKey();

                            // A load that succeeds but finds no data is treated as a failure,
                            // because the row's setup key matched no record.
                            if (loadResult.IsSuccess && !loadResult.IsNoDataFound)
                            {
                                loadResult += ScheduleCorrespondanceForDelinquency(correspondenceProcessSetup, milestone);
                            }
                            else
                            {
                                loadResult += new Result(this, 72500995, ResultSeverity.Error, " Failed to load CorrespondenceProcessSetup object in CreateDelinquencyCorrespondenceSchedule.");
                            }

                            // Row failures stay in loadResult and never reach result, so they are
                            // only logged, with 1 as the first argument where other calls pass an
                            // account key, and the loop continues.
                            if (loadResult.HasFailed)
                            {
                                hasComponentError = true;
                                BillingCommon.ProcessLog.Save(1, loadResult, this, Context.RunCriteria.RunKey, Context.User, Context.RunCriteria.ProcessType, Context.RunCriteria.ScheduleKey);
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception, unlike a row failure, makes the task's result an error
                            // and skips the remaining rows.
                            result += new Result(1, ResultSeverity.Error, e);
                            BillingCommon.ProcessLog.Save(1, result, this, Context.RunCriteria.RunKey, Context.User, Context.RunCriteria.ProcessType, Context.RunCriteria.ScheduleKey);
                            break;
                        }
                    }
                }

                if (result.IsSuccess)
                {
                    // The warning replaces success only; an error from an exception is kept.
                    if (hasComponentError)
                    {
                        result = new Result(1, ResultSeverity.Warning, "At least one Account has encountered an error during processing.");
                    }
                }
            }

            LastInvocationResult += result;
        }

        /// <summary>
        /// Generates Correspondence for Delinquency.
        /// </summary>
        private Result ScheduleCorrespondanceForDelinquency(Core.Correspondence.ICorrespondenceProcessSetup correspondenceProcessSetup, DataRow milestone)
        {
            Result result = Result.Success;
            CorrespondenceReportParameters correspondenceReportParameters = new CorrespondenceReportParameters();
            // Parameters are built afresh for each row, so values from one milestone do not carry
            // to the next.
            correspondenceReportParameters.IsBatchRun = true;

            // The caller moniker names the collections run for the collection delinquency entry
            // process type and the delinquency run for any other type, with the run key as its
            // primary key.
            if (Context.RunCriteria.ProcessType == UserExceptionProcessType.CollectionDelinquencyEntryRun)
                correspondenceReportParameters.CallerPrimaryBusinessObjectMoniker = "Welririx.Billing.CollectionsRun";
            else
                correspondenceReportParameters.CallerPrimaryBusinessObjectMoniker = "Welririx.Billing.DelinquencyRun";

            correspondenceReportParameters.CallerPrimaryBusinessObjectPrimaryKey = Context.RunCriteria.RunKey;
            correspondenceReportParameters.MilestoneKey = Convert.ToInt32(milestone["MILESTONEKEY"]);
            correspondenceReportParameters.MilestoneEntryReason = Convert.ToString(milestone["PERFORMON"]);

            string rowParameterXMLString;
            // Scheduling happens only when the parameters serialize, and it receives the XML text
            // rather than the object.
            result += Core.Correspondence.CorrespondenceUtility.SerializeParameterListObjectToXML(correspondenceReportParameters, out rowParameterXMLString);
            if (result.IsSuccess)
            {
                result += Core.Correspondence.CorrespondenceUtility.ScheduleCorrespondence(correspondenceProcessSetup, rowParameterXMLString);
            }

            return result;
        }

        /// <summary>
        /// Gets the list of milestone keys recorded in the deliquency history.
        /// </summary>
        private Result GetDelinquencyHistoryMilestones(ref DataSet historyMilestones)
        {
            Result result = Result.Success;
            // Exceptions from building or running the query are caught here and returned as an
            // error that includes the exception text, so Invoke sees a failed result and skips the
            // rows.
            try
            {
                bool isCollections = Context.RunCriteria.ProcessType == UserExceptionProcessType.CollectionDelinquencyEntryRun;
                string sql = FetchDelinquencyHistoryQuery(isCollections);

                result += DataServices.ExecSQL(Context.User.GetProvider(), sql, null, out historyMilestones);
            }
            catch (Exception e)
            {
                result += new Result(this, 2519999, ResultSeverity.Error, "Error occurred while getting delinquency history milestone keys and delinquency notice correspondence process setup keys for delinquency run from database." + e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Fetches the correct correspondence related query based on the run type
        /// </summary>
        private string FetchDelinquencyHistoryQuery(bool isCollections)
        {
            // The criterion filters on either the collections run key column or the delinquency
            // run key column; for a delinquency run with key 42 it reads DH.DELINQUENCYRUNKEY =
            // 42.
            string criteria = string.Format("{0} = {1}", (isCollections ? "DH.COLLECTIONSRUNKEY" : "DH.DELINQUENCYRUNKEY"), Context.RunCriteria.RunKey);
            IDelinquencyHistoryCollection delinquencyHistoryCollection = ServerApplication.NewComponent<IDelinquencyHistoryCollection>();
            // The text returned for the criterion is placed between the select list and GROUP BY.
            // Grouping on all three selected columns removes duplicate history rows, so each
            // milestone and setup pair is scheduled once per perform-on value.
            string query = string.Format(" SELECT DHTO.MILESTONEKEY,DQN.CORRPROCESSSETUPKEY, DQN.PERFORMON {0} GROUP BY DHTO.MILESTONEKEY, DQN.CORRPROCESSSETUPKEY, DQN.PERFORMON ", delinquencyHistoryCollection.GetDelinquencyHistoryCorrespondenceQuery(criteria));
            return query;
        }
    }
}
