using System;
using System.Data;
using Welririx.Core;

namespace Welririx.Billing.BatchProcesses.BillGeneration.BudgetBilling
{
    /// <summary>
    /// Setup information for a budget billing plan
    /// </summary>
    public sealed class BudgetBillingPlanSetup
    {
        /// <summary>
        /// Gets a value indicating whether [recalculate on settlement].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [recalculate on settlement]; otherwise, <c>false</c>.
        /// </value>
        public bool RecalculateOnSettlement { get; private set; }
        /// <summary>
        /// Gets a value indicating whether [settle on last bill].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [settle on last bill]; otherwise, <c>false</c>.
        /// </value>
        public bool SettleOnLastBill { get; private set; }
        /// <summary>
        /// Gets the variance distribution period.
        /// </summary>
        /// <value>
        /// The variance distribution period.
        /// </value>
        public int VarianceDistributionPeriod { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="BudgetBillingPlanSetup" /> class.
        /// </summary>
        /// <param name="budgetBillingPlanInfo">The budget billing plan information.</param>
        public BudgetBillingPlanSetup(DataRow budgetBillingPlanInfo)
        {
            // Only an exact, case-sensitive "Y" turns the flag on; "y", "N", blanks and any other
            // value count as false.
            RecalculateOnSettlement = Converter.CastToString(budgetBillingPlanInfo["RECALCULATEDANNUALLYFLAG"]).Equals("Y");
            SettleOnLastBill = Converter.CastToString(budgetBillingPlanInfo["SettledOnLastBillFlag"]).Equals("Y");
            // A null distribution period falls back to 1; any other value goes through
            // Convert.ToInt32, which throws if the value is not numeric.
            VarianceDistributionPeriod = Convert.IsDBNull(budgetBillingPlanInfo["VarianceDistributionPeriod"]) ? 1 : Convert.ToInt32(budgetBillingPlanInfo["VarianceDistributionPeriod"]);
        }
    }
}
