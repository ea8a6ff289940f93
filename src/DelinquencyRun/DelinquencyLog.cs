/*
 * Writes one account log entry of the setup's log type for the delinquent account. The entry is
 * dated now, entered by the current user's employee, and timed under the "Log" key.
 */
using System;
using Welririx.Core;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{
    /// <summary>
    /// Responsible for creating a log for an account
    /// </summary>
    public class DelinquencyLog : DelinquencyActionBase
    {
        /// <summary>
        /// The setup component
        /// </summary>
        public IDelinquencyMSLog SetupComponent { get; private set; }

        /// <summary>
        /// Unlike the other actions, this one passes null to the base instead of a condition
        /// formula.
        /// </summary>
        public DelinquencyLog(Milestone milestone, IDelinquencyMSLog setupComponent)
            : base(milestone, setupComponent.PerformOn, setupComponent.DisplayOrder, null)
        {
            this.SetupComponent = setupComponent;
        }

        /// <summary>
        /// Performs a log action
        /// </summary>
        /// <param name="accountDelinquency"></param>
        /// <returns></returns>
        protected override Result PerformInvoke(AccountDelinquency accountDelinquency)
        {
            Result overAllResult = Result.Success;
            DelinquencyContext.TimeLogger.StartLog("Log");

            ILog componetn = ServerApplication.NewComponent<ILog>();
            componetn.EnteredBy.EmployeeID = componetn.UserInfo.Employee.EmployeeID;
            componetn.Account.AccountKey = accountDelinquency.Account.AccountProxy.AccountKey;
            componetn.Type.Code = SetupComponent.LogType.Code;
            componetn.LogFromDate = DateTime.Now;

            // The Result of Add is returned as it is, so a failed insert stops the remaining
            // actions in the manager's loop.
            overAllResult += componetn.Add();
            DelinquencyContext.TimeLogger.StopLog("Log");
            return overAllResult;
        }
    }
}
