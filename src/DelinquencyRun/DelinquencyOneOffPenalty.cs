/*
 * Adds a one-off charge marked as a delinquency penalty. It loads the line item setup if needed,
 * then calculates the amount and the detail lines through the rate table using the base's
 * ProcessUtility. It inserts the charge with the DelinquencyOneOffPenalty transaction designator.
 * The calculation and the insert run only while the combined result is a success, and the work is
 * timed under the "OneOffPenalty" key.
 */
using System;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Resources.RateTable;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{
    /// <summary>
    /// Executions an OOC but as the penalty variant
    /// </summary>
    public class DelinquencyOneOffPenalty : OOCBasedDelinquencyAction 
    {
        /// <summary>
        /// The setup component
        /// </summary>
        public IDelinquencyMSOneoffPenalty SetupComponent { get; private set; }

        public DelinquencyOneOffPenalty(Milestone milestone, IDelinquencyMSOneoffPenalty setupComponent)
            : base(milestone, setupComponent.PerformOn, setupComponent.DisplayOrder, setupComponent.ConditionFormula)
        {   
            this.SetupComponent = setupComponent;
        }

        /// <summary>
        ///  Executes the OnOff Penalty process
        /// </summary>
        /// <param name="accountDelinquency"></param>
        /// <returns></returns>
        protected override Result PerformInvoke(AccountDelinquency accountDelinquency)
        {
            Result overAllResult = Result.Success;
            DelinquencyContext.TimeLogger.StartLog("OneOffPenalty");

            if (!SetupComponent.OneOffCharge.IsLoaded)
            {
                overAllResult += SetupComponent.OneOffCharge.Load();
            }

            // If the load fails, the calculation is skipped and the else branch adds a further
            // error result.
            if (overAllResult.IsSuccess)
            {
                // amountToCharge starts at the null default and is filled by ref. The calculation
                // uses the current time, quantity 0 and the unit "Cubic Feet", and collects detail
                // lines into calcDetails.
                decimal amountToCharge = NullDefault.DecimalDefault;
                ICalculationDetailCollection calcDetails = ServerApplication.NewComponent<ICalculationDetailCollection>();

                //calculate charge
                overAllResult += SetupComponent.OneOffCharge.CalculateAccountChargeAmount(this.ProcessUtility,
                                                                                          DateTime.Now,
                                                                                          accountDelinquency.Account.AccountProxy,
                                                                                          0,
                                                                                          "Cubic Feet",
                                                                                          ref calcDetails,
                                                                                          ref amountToCharge);
                //insert charge
                if (overAllResult.IsSuccess)
                {
                    // The charge is built like the plain one-off charge, except that only the
                    // employee ID is copied into ChargedBy instead of assigning the employee
                    // object.
                    IOneoffCharge oneOffCharge = ServerApplication.NewComponent<IOneoffCharge>();
                    oneOffCharge.Account.AccountKey = accountDelinquency.Account.AccountKey;
                    oneOffCharge.Quantity = 0;
                    oneOffCharge.LineItemSetup = SetupComponent.OneOffCharge;
                    oneOffCharge.Amount = amountToCharge;
                    oneOffCharge.ChargedBy.EmployeeID = oneOffCharge.UserInfo.Employee.EmployeeID;
                    oneOffCharge.ChargedDateTime = DateTime.Now;
                    oneOffCharge.Subtotal = 0;
                    oneOffCharge.IsFullyPaid = false;
                    oneOffCharge.PrintText = SetupComponent.OneOffCharge.PrintText;
                                                                                    
                    // The designator marks the inserted transaction as a delinquency one-off
                    // penalty, and the details from the calculation are stored with it.
                    overAllResult += oneOffCharge.AddOneoffChargeDetails(calcDetails, TransactionDesignator.DelinquencyOneOffPenalty);
                }
            }
            else
            {
                // Reached only when loading the setup failed, since that is the only earlier step
                // that feeds the result.
                overAllResult += new Result(this, -1, ResultSeverity.Error, "LineItemSetup object is null in PerformInvoke().");
            }

            // StopLog runs on both branches, so each call closes its timing entry.
            DelinquencyContext.TimeLogger.StopLog("OneOffPenalty");
            return overAllResult;
        }
    }
}
