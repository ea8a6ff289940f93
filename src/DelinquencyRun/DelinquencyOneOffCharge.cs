/*
 * Adds a one-off charge to the delinquent account. It loads the one-off charge line item setup if
 * needed, then calculates the amount and the detail lines through the rate table using the base's
 * ProcessUtility. It inserts the charge together with those details, and the work is timed under
 * the "OneOffCharge" key.
 */
using System;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Resources.RateTable;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{
    /// <summary>
    /// Generates one off charge
    /// </summary>
    public class DelinquencyOneOffCharge : OOCBasedDelinquencyAction 
    {
        /// <summary>
        /// The setup component
        /// </summary>
        public IDelinquencyMSOneoffCharge SetupComponent { get; private set; }

        public DelinquencyOneOffCharge(Milestone milestone, IDelinquencyMSOneoffCharge setupComponent)
            : base(milestone, setupComponent.PerformOn, setupComponent.DisplayOrder, setupComponent.ConditionFormula)
        {            
            this.SetupComponent = setupComponent;
        }

        /// <summary>
        /// Execute the OneOff Charge process
        /// </summary>
        /// <param name="accountDelinquency"></param>
        /// <returns></returns>
        protected override Result PerformInvoke(AccountDelinquency accountDelinquency)
        {            
            Result overAllResult = Result.Success;
            DelinquencyContext.TimeLogger.StartLog("OneOffCharge");

            if (!SetupComponent.OneoffCharge.IsLoaded)
            {
                overAllResult += SetupComponent.OneoffCharge.Load();
            }      
      
            // The amount is filled by ref by the calculation below. Unlike in the deposit and
            // penalty actions, the calculation is not gated on the load result; only the insert
            // checks the combined result.
            decimal amountToCharge = NullDefault.DecimalDefault;
            // The calculation runs at the current time with quantity 0 and the unit "Cubic Feet".
            // The details collected here go to AddOneoffChargeDetails, so the stored charge
            // carries them.
            ICalculationDetailCollection calcDetails = ServerApplication.NewComponent<ICalculationDetailCollection>();

            //calculate charge
            overAllResult += SetupComponent.OneoffCharge.CalculateAccountChargeAmount(this.ProcessUtility,
                                                                                      DateTime.Now,
                                                                                      accountDelinquency.Account.AccountProxy,
                                                                                      0,
                                                                                      "Cubic Feet",
                                                                                      ref calcDetails,
                                                                                      ref amountToCharge);
            //insert charge
            if (overAllResult.IsSuccess)
            {
                // Quantity and subtotal are set to 0 and the amount comes from the calculation.
                // The print text is copied from the setup, and the charge is recorded as unpaid,
                // charged by the current user's employee at the current time.
                IOneoffCharge oneOffCharge = ServerApplication.NewComponent<IOneoffCharge>();
                oneOffCharge.Account.AccountKey = accountDelinquency.Account.AccountKey;
                oneOffCharge.Quantity = 0;
                oneOffCharge.LineItemSetup = SetupComponent.OneoffCharge;
                oneOffCharge.Amount = amountToCharge;
                oneOffCharge.ChargedBy = oneOffCharge.UserInfo.Employee;
                oneOffCharge.ChargedDateTime = DateTime.Now;
                oneOffCharge.Subtotal = 0;
                oneOffCharge.IsFullyPaid = false;
                oneOffCharge.PrintText = SetupComponent.OneoffCharge.PrintText;

                // Called without a transaction designator, unlike in the penalty action.
                overAllResult += oneOffCharge.AddOneoffChargeDetails(calcDetails);
            }

            DelinquencyContext.TimeLogger.StopLog("OneOffCharge");
            return overAllResult;
        }
    }
}
