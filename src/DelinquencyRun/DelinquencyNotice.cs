/*
 * Schedules a correspondence notice for the delinquent account through the milestone's
 * correspondence process setup. It acts only when the account delinquency has no run criteria or a
 * run key of 1 or less; otherwise it returns success without doing anything. When it acts, it
 * loads the setup if needed and fills report parameters that point at the last delinquency history
 * record and the account contact. It then serializes those parameters to XML and schedules the
 * correspondence with that text.
 */
using Welririx.Core;
using Welririx.Core.Correspondence;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{ 
    /// <summary>
    /// Runs a the correspondence process
    /// </summary>
    public class DelinquencyNotice : DelinquencyActionBase
    {
        /// <summary>
        /// The setup component
        /// </summary>
        public IDelinquencyMSNotice SetupComponent { get; set; }

        public DelinquencyNotice(Milestone milestone, IDelinquencyMSNotice setupComponent)
            : base(milestone, setupComponent.PerformOn, setupComponent.DisplayOrder, setupComponent.ConditionFormula)
        {
            this.SetupComponent = setupComponent;
        }

        /// <summary>
        /// Executes the correspondence process
        /// </summary>
        /// <param name="accountDelinquency"></param>
        /// <returns></returns>
        protected override Result PerformInvoke(AccountDelinquency accountDelinquency)
        {
            Result overAllResult = Result.Success;

            // Example: a RunKey of 1, or missing run criteria, sends the notice; a RunKey of 2
            // skips it and returns success.
            if (accountDelinquency.RunCriteria == null || accountDelinquency.RunCriteria.RunKey <= 1)
            {
                DelinquencyContext.TimeLogger.StartLog("Notice");
                if (!SetupComponent.CorrespondenceProcessSetup.IsLoaded)
                {
                    overAllResult += SetupComponent.CorrespondenceProcessSetup.Load();
                }

                //Execute
                if (overAllResult.IsSuccess)
                {
                    // A load can succeed but report no data. In that case an error result naming
                    // the setup key is added and nothing is scheduled.
                    if (!overAllResult.IsNoDataFound)
                    {
                        CorrespondenceReportParameters correspondenceReportParameters = new CorrespondenceReportParameters();
                        // The notice is marked as not a batch run. The caller moniker and
                        // LastDelinquencyHistoryKey tie it to the delinquency history record, and
                        // the contact key and e-mail address come from the account contact.
                        correspondenceReportParameters.IsBatchRun = false;
                        correspondenceReportParameters.CallerPrimaryBusinessObjectPrimaryKey = accountDelinquency.LastDelinquencyHistoryKey;
                        correspondenceReportParameters.AccountKey = accountDelinquency.Account.AccountProxy.AccountKey;
                        correspondenceReportParameters.CallerPrimaryBusinessObjectMoniker = "Welririx.Billing.DelinquencyHistory";
                        correspondenceReportParameters.ContactKey = accountDelinquency.Account.AccountProxy.AccountContact.AccountContactKey;
                        correspondenceReportParameters.EmailTo = accountDelinquency.Account.AccountProxy.AccountContact.Contact.EMailAddress;

                        //serialize the parameters
                        string serializedParameterList;
                        overAllResult += CorrespondenceUtility.SerializeParameterListObjectToXML(correspondenceReportParameters, out serializedParameterList);
                        //save it
                        if (overAllResult.IsSuccess)
                        {
                            // Scheduling happens only when serialization succeeded, and it uses
                            // the XML text as the parameter list.
                            overAllResult += CorrespondenceUtility.ScheduleCorrespondence(SetupComponent.CorrespondenceProcessSetup, serializedParameterList);
                        }
                    }
                    //no data found
                    else
                    {
                        overAllResult += new Result(this, -1, ResultSeverity.Error, " NoDataFound for CorrespondenceProcessSetupKey=" + SetupComponent.CorrespondenceProcessSetup.CorrespondenceProcessSetupKey + " in Save.");
                    }

                    DelinquencyContext.TimeLogger.StopLog("Notice");
                }
            }
            return overAllResult;
        }

        private static readonly object _lock=new object();
    }
}
