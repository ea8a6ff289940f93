/*
 * A delinquency action that creates a service request for a delinquent account and saves it along
 * with a new customer call entry. The constructor passes the setup component's perform-on value,
 * display order and condition formula to the base action. PerformInvoke loads the setup's service
 * request type when needed. It then copies the type's settings and the account's address and
 * parcel keys onto a new request, saves it, and returns the combined Result. Timing for the whole
 * step is logged under "ServiceRequest".
 */
using System;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.CRM;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{
    /// <summary>
    /// Class that represents the action of processing a Service Request
    /// </summary>
    public class DelinquencyServiceRequest : DelinquencyActionBase
    {
        public IDelinquencyMSServiceRequest SetupComponent { get; private set; }

        public DelinquencyServiceRequest(Milestone milestone, IDelinquencyMSServiceRequest setupComponent)
            : base(milestone, setupComponent.PerformOn, setupComponent.DisplayOrder, setupComponent.ConditionFormula)
        {
            // The setup is kept so each PerformInvoke call can read the configured service request
            // type.
            this.SetupComponent = setupComponent;
        }

        /// <summary>
        /// Processes the request for a service request
        /// </summary>
        /// <returns>Success or Failure</returns>
        protected override Result PerformInvoke(Common.AccountDelinquency accountDelinquency)
        {
            Result result = Result.Success;

            DelinquencyContext.TimeLogger.StartLog("ServiceRequest");

            // Load the service request type components
            if (!this.SetupComponent.ServiceRequest.IsLoaded)
            {
                // These four loads run only while the request type reports it is not loaded. Each
                // outcome is added into result, so a failed load reaches the IsSuccess check
                // below.
                result += this.SetupComponent.ServiceRequest.Load();
                result += this.SetupComponent.ServiceRequest.Responsibility.Load();
                result += this.SetupComponent.ServiceRequest.Project.Load();
                result += this.SetupComponent.ServiceRequest.Priority.Load();
            }

            if (result.IsSuccess)
            {
                IServiceRequest serviceRequest = ServerApplication.NewComponent<IServiceRequest>();

                if (result.IsSuccess)
                {
                    serviceRequest.RequestType = this.SetupComponent.ServiceRequest;
                    // TakenBy comes from the new request's own UserInfo, not from the account.
                    serviceRequest.TakenBy = serviceRequest.UserInfo.Employee;
                    serviceRequest.Account.AccountKey = accountDelinquency.Account.AccountProxy.AccountKey;

                    // Populate the data from the service request type for a submission object
                    serviceRequest.Address.AddressKey = accountDelinquency.Account.AccountProxy.Address.AddressKey;
                    serviceRequest.Parcel.ParcelKey = accountDelinquency.Account.AccountProxy.Parcel.ParcelKey;
                    serviceRequest.IsContactRequested = this.SetupComponent.ServiceRequest.IsContactRequested;
                    serviceRequest.DaysRequiredToInspect = (short)this.SetupComponent.ServiceRequest.DaysRequiredToInspect;
                    serviceRequest.HoursRequiredToInspect = (short)this.SetupComponent.ServiceRequest.HoursRequiredToInspect;
                    serviceRequest.MinsRequiredToInspect = (short)this.SetupComponent.ServiceRequest.MinsRequiredToInspect;
                    serviceRequest.Priority = this.SetupComponent.ServiceRequest.Priority;
                    serviceRequest.Project = this.SetupComponent.ServiceRequest.Project;
                    serviceRequest.Responsibility = this.SetupComponent.ServiceRequest.Responsibility;


                    ICustomerCall callEntry = ServerApplication.NewComponent<ICustomerCall>();
                    // The call is stamped with the local server time at processing.
                    callEntry.CallDateTime = DateTime.Now;

                    // The call entry is handed over so the request and the call are saved in one
                    // operation.
                    result += serviceRequest.SaveSubmittedRequestAndCustCall(callEntry, true);
                }

            }

            // StopLog is reached whether or not the save succeeded, pairing with the StartLog
            // above.
            DelinquencyContext.TimeLogger.StopLog("ServiceRequest");

            return result;
        }
    }
}
