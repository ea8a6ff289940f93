/*
 * Finishes a bill run by scheduling the correspondence configured on the run's bill type to
 * produce its output. Invoke calls ScheduleBillRunCorrespondence, which serializes a parameter
 * object naming the bill run into XML and passes it, with the bill type's
 * CorrespondenceProcessSetup, to the correspondence scheduler. OnAfterInvoke then records the
 * output-end phase and the activity time only when that succeeded.
 */
using System;
using Welririx.Core;
using Welririx.Core.Correspondence;
using Welririx.Core.BatchProcessing;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Billing.BatchProcesses.BillGeneration.Statistics;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Tasks
{
    public class OutputBillTask : WelririxContextTask
    {
        /// <summary>
        /// Parameterless c'tor required to deserialize this object properly.
        /// </summary>
        public OutputBillTask()
        {
        }

        public OutputBillTask(BillGenerationContext context)
            : base(context)
        {
        }

        #region Public Properties.

        /// <summary>
        /// Hides the base Context with a typed view; the as cast yields null when the base context
        /// is not a BillGenerationContext.
        /// </summary>
        public new BillGenerationContext Context
        {
            get { return base.Context as BillGenerationContext; }
            set { base.Context = value; }
        }

        #endregion

        public override void Invoke()
        {
            Result invocationResult = Result.Success;
            if (!IsHalting)
            {
                try
                {
                    invocationResult += ScheduleBillRunCorrespondence();
                    if (invocationResult.HasFailed)
                        Context.LogException(invocationResult, this);
                }
                catch (Exception ex)
                {
                    // Exceptions from serialization, which sits outside the inner try, land here
                    // as 2519999, while scheduling exceptions become 2520999 inside
                    // ScheduleBillRunCorrespondence.
                    invocationResult += new Result(this, 2519999, ResultSeverity.Error, ex);
                    Context.LogException(invocationResult, this);
                }
            }
            LastInvocationResult = invocationResult; // Do not add the warnings.
        }

        public override void OnAfterInvoke(object source, BatchTaskEventArgs e)
        {
            if (LastInvocationResult.IsSuccess)
            {
                Context.Statistics.LogPhaseStatus(BillRunPhaseStatus.OutputEnd);
                // Records the output activity from TaskStarted up to the current local time.
                Context.Statistics.ManageActivity(TaskStarted, DateTime.Now, BillRunActivityType.OutputBill);
            }
            
            base.OnAfterInvoke(source, e);
        }

        /// <summary>
        /// Calls the Bill Run Output's correspondence for the bill run.
        /// </summary>
        /// <returns></returns>
        private Welririx.Core.Result ScheduleBillRunCorrespondence()
        {
            Welririx.Core.Result invocationResult = Welririx.Core.Result.Success;

            // Prepare report parameter list.
            CorrespondenceReportParameters correspondenceParameters = new CorrespondenceReportParameters();
            correspondenceParameters.CallerPrimaryBusinessObjectPrimaryKey = Context.ClonedBillRun.BillRunKey;
            // The run key together with the run's moniker identifies the run whose bills the
            // correspondence is produced for.
            correspondenceParameters.CallerPrimaryBusinessObjectMoniker = "Welririx.Billing.BillRun";

            // Convert the parameter list into an xml.
            string parameterListObjectXml;
            // The XML produced here is what the scheduled correspondence receives, so scheduling
            // is skipped when serialization fails.
            invocationResult += Welririx.Core.Correspondence.CorrespondenceUtility.SerializeParameterListObjectToXML(correspondenceParameters, out parameterListObjectXml);

            // Schedule the server task to execute the correspondence.
            if (invocationResult.IsSuccess)
            {
                try
                {
                    invocationResult += Welririx.Core.Correspondence.CorrespondenceUtility.ScheduleCorrespondence(Context.ClonedBillRun.BillType.CorrespondenceProcessSetup, parameterListObjectXml);
                }
                catch (Exception ex)
                {
                    invocationResult += new Result(this, 2520999, ResultSeverity.Error, ex);
                }
            }

            return invocationResult;
        }
    }
}
