/*
 * Charges a deposit to the delinquent account. The deposit line item setup is loaded if needed,
 * its rate table calculation gives the amount and the detail lines, and a deposit charge carrying
 * both is added. Each step runs only when the combined result so far is a success. The calculation
 * uses the ProcessUtility that the OOCBasedDelinquencyAction base creates for the current user,
 * and the work is timed under the "Deposit" key.
 */
using System;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Resources.RateTable;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{ 
    /// <summary>
    /// Generates deposit demand
    /// </summary>
    public class DelinquencyDepositDemand : OOCBasedDelinquencyAction
    {
        /// <summary>
        /// The setup component
        /// </summary>
        public IDelinquencyMSDeposit SetupComponent { get; private set; }

        public DelinquencyDepositDemand(Milestone milestone, IDelinquencyMSDeposit setupComponent)
            : base(milestone, setupComponent.PerformOn, setupComponent.DisplayOrder, setupComponent.ConditionFormula)
        {
            this.SetupComponent = setupComponent;
        }

        /// <summary>
        /// Executes the deposit process
        /// </summary>
        /// <param name="accountDelinquency"></param>
        /// <returns></returns>
        protected override Result PerformInvoke(AccountDelinquency accountDelinquency)
        {
            Result overAllResult = Result.Success;
            DelinquencyContext.TimeLogger.StartLog("Deposit");

            if (!SetupComponent.DepositCharge.IsLoaded)
            {
                overAllResult += SetupComponent.DepositCharge.Load();
            }

            if (overAllResult.IsSuccess)
            {
                // The amount starts at the null default and the calculation fills it by ref. It is
                // used only when the calculation succeeded.
                decimal amountToCharge = NullDefault.DecimalDefault;
                // The calculation runs at the current time for the account, with quantity 0 and
                // the unit "Cubic Feet", and fills this collection by ref. The same collection
                // goes to Add, so the stored deposit keeps its calculation details.
                ICalculationDetailCollection calcDetails = ServerApplication.NewComponent<ICalculationDetailCollection>();

                //calculate charge
                overAllResult += SetupComponent.DepositCharge.CalculateAccountChargeAmount(this.ProcessUtility,
                                                                                           DateTime.Now,
                                                                                           accountDelinquency.Account.AccountProxy,
                                                                                           0,
                                                                                           "Cubic Feet",
                                                                                           ref calcDetails,
                                                                                           ref amountToCharge);

                //insert charge
                if (overAllResult.IsSuccess)
                {
                    // The deposit is linked to the account and the setup, charged by the current
                    // user's employee at the current time, and left unpaid.
                    IDepositCharge depositCharge = ServerApplication.NewComponent<IDepositCharge>();
                    depositCharge.Account = accountDelinquency.Account.AccountProxy;
                    depositCharge.LineItemSetup = SetupComponent.DepositCharge;
                    depositCharge.Amount = amountToCharge;
                    depositCharge.ChargedBy = depositCharge.UserInfo.Employee;
                    depositCharge.ChargedDateTime = DateTime.Now;
                    depositCharge.IsFullyPaid = false;
                    overAllResult += depositCharge.Add(calcDetails);
                }
            }

            DelinquencyContext.TimeLogger.StopLog("Deposit");
            return overAllResult;
        }
    }
}
