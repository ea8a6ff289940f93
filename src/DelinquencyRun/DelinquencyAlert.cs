/*
 * Creates one compliance account alert for the delinquent account from the milestone's alert
 * setup. The work is timed under the "Alert" key of the run's time logger.
 */
using Welririx.Core;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{ 
    /// <summary>
    /// Responsible for creating an account alert
    /// </summary>
    public class DelinquencyAlert : DelinquencyActionBase
    {
        /// <summary>
        /// The setup component
        /// </summary>
        public IDelinquencyMSAlert SetupComponent { get; private set; }

        public DelinquencyAlert(Milestone milestone, IDelinquencyMSAlert setupComponent)
            : base(milestone, setupComponent.PerformOn, setupComponent.DisplayOrder, setupComponent.ConditionFormula)
        {
            this.SetupComponent = setupComponent;
        }

        /// <summary>
        /// Performs the alert action
        /// </summary>
        /// <param name="accountDelinquency"></param>
        /// <returns></returns>
        protected override Result PerformInvoke(AccountDelinquency accountDelinquency)
        {
            Result overAllResult = Result.Success;
            DelinquencyContext.TimeLogger.StartLog("Alert");

            // The alert takes its definition, effective and expiry dates and reason code from the
            // setup. It is credited to the current user's employee and linked to the account and,
            // through the milestone key, to the milestone.
            IAccountAlert componetn = ServerApplication.NewComponent<IAccountAlert>();

            componetn.AlertDefinition = SetupComponent.Alert;
            componetn.InitiatedBy.EmployeeID = componetn.UserInfo.Employee.EmployeeID;
            componetn.AccountAlertType = AlertType.Compliance;
            componetn.EffectiveDate = SetupComponent.Alert.EffectiveDate;
            componetn.ExpireDate = SetupComponent.Alert.ExpireDate;
            componetn.Reason.Code = SetupComponent.Reason.Code;
            componetn.Account.AccountKey = accountDelinquency.Account.AccountKey;
            componetn.DelinquencyMSAlert.MilestoneKey = this.Milestone.MilestoneProxy.MilestoneKey;

            // The Result of Add is returned as it is, so a failed insert reaches the manager's
            // loop and halts the remaining actions.
            overAllResult += componetn.Add();
            DelinquencyContext.TimeLogger.StopLog("Alert");
            return overAllResult;
        }
    }
}
