using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Core;
using Welririx.Core.Data.StmtHandler.SqlBuilder;

namespace Welririx.Billing.BatchProcesses.BillGeneration.BudgetBilling
{
    /// <summary>
    /// Describes the Budget Billing Plans that exist for a <see cref="Account"/>
    /// </summary>
    public sealed class BudgetBillingPlanList : List<BudgetBillingPlan>
    {
        /// <summary>
        /// Gets the account.
        /// </summary>
        /// <value>
        /// The account.
        /// </value>
        public Account Account { get; private set; }
        /// <summary>
        /// Gets or sets the builder service.
        /// </summary>
        /// <value>
        /// The builder service.
        /// </value>
        public ISqlBuilderStorageService BuilderService { get; set; }
        /// <summary>
        /// Gets or sets the bill run.
        /// </summary>
        /// <value>
        /// The bill run.
        /// </value>
        public IBillRun BillRun { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="BudgetBillingPlanList" /> class.
        /// </summary>
        /// <param name="account">The account.</param>
        public BudgetBillingPlanList(Account account) { this.Account = account; }

        /// <summary>
        /// Adds the budget billing plan.
        /// </summary>
        /// <param name="budgetBillingPlanInfo">The budget billing plan information.</param>
        public void AddPlan(DataRow budgetBillingPlanInfo) { this.Add(new BudgetBillingPlan(this.BillRun, budgetBillingPlanInfo)); }

        /// <summary>
        /// Gets the active budget billing plan.
        /// </summary>
        /// <param name="billTypeKey">The bill type key.</param>
        /// <returns></returns>
        public BudgetBillingPlan GetActiveBudgetBillingPlan(int billTypeKey) { return this.FirstOrDefault(plan => plan.BillTypeKey == billTypeKey && plan.Status == BudgetBillingPlanStatus.Active); }

        /// <summary>
        /// Cancels the plan.
        /// </summary>
        /// <param name="billTypeKey">The bill type key.</param>
        /// <returns></returns>
        public Result CancelPlan(int billTypeKey)
        {
            // Cancelling a bill type with no plan on the account is not an error; the result stays
            // a success.
            Result result = Result.Success;
            // Only the first plan with this bill type is cancelled, whatever its status; any later
            // plan for the same bill type is left untouched.
            BudgetBillingPlan plan = this.FirstOrDefault(p => p.BillTypeKey == billTypeKey);
            if (plan != null)
            {
                // An update builder already registered for budget billing plans is reused so this
                // cancel joins the other pending plan updates; one is created only when none
                // exists yet. BuilderService must be set before this call.
                UpdateSqlBuilder updateBuilder = this.BuilderService.GetUpdateBuilderFor<IBudgetBillingPlan>() ?? this.BuilderService.CreateUpdateBuilderFor<IBudgetBillingPlan>();
                plan.Builder = updateBuilder;
                // Results are accumulated with += so a failed cancel is carried back to the caller
                // instead of being dropped.
                result += plan.CancelPlan();
            }
            return result;
        }
        /// <summary>
        /// Cancels the plans.
        /// </summary>
        /// <returns></returns>
        public Result CancelPlans()
        {
            Result result = Result.Success;
            // One builder is fetched once and shared by every plan, so all cancellations in the
            // loop collect into the same update.
            UpdateSqlBuilder updateBuilder = this.BuilderService.GetUpdateBuilderFor<IBudgetBillingPlan>() ?? this.BuilderService.CreateUpdateBuilderFor<IBudgetBillingPlan>();
            // Every plan is cancelled whatever its bill type or status; an empty list returns a
            // plain success.
            foreach (BudgetBillingPlan budgetBillingPlan in this)
            {
                budgetBillingPlan.Builder = updateBuilder;
                result += budgetBillingPlan.CancelPlan();
            }
            return result;
        }
    }
}
