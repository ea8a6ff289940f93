/*
 * Represents one budget billing plan read from a data row, with its dates, status, setup and
 * settlement schedules. The budgeted amount is fetched from the database on first read and cached
 * for the life of the object. CancelPlan marks the plan canceled in memory and stages the matching
 * update on Builder. The caller must assign Builder first and execute it later, because nothing is
 * written to the database here.
 */
using System;
using System.Data;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Data.StmtHandler.SqlBuilder;

namespace Welririx.Billing.BatchProcesses.BillGeneration.BudgetBilling
{
    public sealed class BudgetBillingPlan
    {
        #region Public Properties

        public int AccountKey { get; private set; }
        public int PlanKey { get; private set; }
        public int BillTypeKey { get; private set; }
        public DateTime StartDate { get; private set; }
        public DateTime EndDate { get; private set; }
        public BudgetBillingPlanStatus Status { get; private set; }
        public DateTime NextSettlementDate { get; private set; }
        public BudgetBillingPlanSetup PlanSetupInfo { get; private set; }
        public SettlementSchedules SettlementSchedules { get; private set; }

        /// <summary>
        /// The first read runs LoadBudgetedAmount, and after a successful load the cached value is
        /// returned without another query. If the load does not set the field, reading Value on the
        /// empty nullable throws InvalidOperationException.
        /// </summary>
        public decimal BudgetedAmount
        {
            get
            {
                if (!_budgetedAmount.HasValue)
                {
                    // Load budgeted amount
                    LoadBudgetedAmount().Assert();
                }

                return _budgetedAmount.Value;
            }
        }

        /// <summary>
        /// Must be set before CancelPlan is called; otherwise CancelPlan returns an error result.
        /// </summary>
        public UpdateSqlBuilder Builder { get; set; }
        #endregion
        
        #region Private Data
        private IBillRun _billRun;
        /// <summary>
        /// Contains total Budgeted amount 
        /// </summary>
        /// <remarks></remarks>
        private decimal? _budgetedAmount = null;
        #endregion

        #region Constructor
        /// <summary>
        /// Parameterised Constructor for <see cref="BudgetBillingPlan"/> class
        /// </summary>
        /// <param name="billRun">
        /// Bill Run object
        /// </param>
        /// <param name="budgetBillingPlanInfo">
        /// DataRow containing the budget billing plan setup informtation
        /// </param>
        public BudgetBillingPlan(IBillRun billRun, DataRow budgetBillingPlanInfo)
        {
            _billRun = billRun;
            SettlementSchedules = new SettlementSchedules();

            AccountKey = Converter.CastToInt(budgetBillingPlanInfo["AccountKey"]);
            PlanKey = Converter.CastToInt(budgetBillingPlanInfo["BudgetBillingPlanKey"]);
            BillTypeKey = Converter.CastToInt(budgetBillingPlanInfo["BillTypeKey"]);
            // Null date columns become NullDefault.DateTimeDefault instead of throwing.
            StartDate = Convert.IsDBNull(budgetBillingPlanInfo["PlanStartDate"]) ? NullDefault.DateTimeDefault
                : Convert.ToDateTime(budgetBillingPlanInfo["PlanStartDate"]);
            EndDate = Convert.IsDBNull(budgetBillingPlanInfo["PlanEndDate"]) ? NullDefault.DateTimeDefault
                : Convert.ToDateTime(budgetBillingPlanInfo["PlanEndDate"]);
            // The status column is read as one character and stored as its character code, and
            // that number as text is passed to EnumerationUtil.GetValue. For example, 'A' becomes
            // 65 and then "65". CancelPlan writes the status back the opposite way.
            int budgetBillingPlanStatus = Convert.ToChar(budgetBillingPlanInfo["Status"]);
            Status = EnumerationUtil.GetValue <BudgetBillingPlanStatus>(budgetBillingPlanStatus.ToString());
            NextSettlementDate = Convert.IsDBNull(budgetBillingPlanInfo["NextSettlementDate"]) ? NullDefault.DateTimeDefault
                : Convert.ToDateTime(budgetBillingPlanInfo["NextSettlementDate"]);

            PlanSetupInfo = new BudgetBillingPlanSetup(budgetBillingPlanInfo);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Initializes <see cref="SettlementSchedules"/> with account setup schedules
        /// </summary>
        /// <param name="settlementSchedulesTable">
        /// Budget billing plan setup scehdules
        /// </param>
        public void InitializeSettlementSchedules(DataTable settlementSchedulesTable)
        {
            // Hands the plan's BillTypeKey and the table to the schedule collection created in the
            // constructor.
            SettlementSchedules.InitializeSchedules(BillTypeKey, settlementSchedulesTable);
        }

        /// <summary>
        /// Cancels the <see cref="BudgetBillingPlan"/> due to configuration issues.
        /// </summary>
        /// <returns>Returns <see cref="Result"/> Object</returns>
        public Result CancelPlan()
        {
            Result retVal = Result.Success;

            // EndDate and Status change before the Builder check, so they stay changed even when
            // an error result is returned.
            EndDate = ServerApplication.GetDateToday();
            Status = BudgetBillingPlanStatus.Canceled;
            if (Builder == null)
            {
                retVal = new Result(0x2673AB, ResultSeverity.Error, string.Format("No associated Builder with BudgetBillingPlan object."));
            }

            if (retVal.IsSuccess)
            {
                IBudgetBillingPlan bpRecord = ServerApplication.NewComponent<IBudgetBillingPlan>(_billRun.UserInfo);

                // Status is written back as the character whose code is the enum value, which
                // matches how the constructor read it.
                Builder.AssociateWith(bpRecord)
                      .SetValueFor("PLANENDDATE", EndDate, typeof(DateTime))
                      .SetValueFor("STATUS", Convert.ToChar((int)Status).ToString(), typeof(string));

                // The update is limited to this plan's row by its key. The builder is only
                // configured here and is not executed.
                Builder.Where.SetValueFor("BUDGETBILLINGPLANKEY", PlanKey, typeof(int), false);
            }

            return retVal;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Calculates total budgeted amount for a plan account
        /// </summary>
        /// <returns><see cref="Result"/> of database transaction</returns>
        /// <remarks></remarks>
        private Result LoadBudgetedAmount()
        {
            Result retVal = Result.Success;
            object totalBudgetedAmount;

            // Generate plan account budgeted amount query to get plan setup information
            DBParameterCollection budgetObj = new DBParameterCollection();
            budgetObj.Add(new DBParameter("@BudgetBillingPlanKey", PlanKey, DbType.Int32));
            budgetObj.Add(new DBParameter("@BillingPeriodToDate", _billRun.BillingPeriodToDate, DbType.DateTime));
            BillingQueryService adoQuery = QueryService.ResolveFor<BillingQueryService>(_billRun.UserInfo.UsersDefaultProvider);
            // budgetObj is passed by ref, so the query service can add to or replace the
            // parameters that the scalar call then uses.
            string budgetAmountQuery = adoQuery.GetBudgetedAmountQuery(ref budgetObj);
            retVal += _billRun.UserInfo.UsersDefaultProvider.ExecuteAScalarCall(budgetAmountQuery, budgetObj, out totalBudgetedAmount);
            if (retVal.IsSuccess)
            {
                // Math.Round uses banker's rounding by default, so 10.125 becomes 10.12 and 10.135
                // becomes 10.14.
                _budgetedAmount = Math.Round(Convert.ToDecimal(totalBudgetedAmount), 2);
            }

            return retVal;
        }
        #endregion
    }
}
