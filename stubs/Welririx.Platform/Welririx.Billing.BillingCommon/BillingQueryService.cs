// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core.Data;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>The billing server's own queries and procedure names.</summary>
    public class BillingQueryService
    {
        private const string BudgetBillingNotHere = "Budget billing queries are not part of the stand-in";

        public BillingQueryService(CDBProvider provider)
        {
            Provider = provider;
        }

        public CDBProvider Provider { get; private set; }

        /// <summary>The procedure that opens a bill run (db/schema.sql).</summary>
        public string BillRunStart { get { return "BILLING.BILLRUNSTART"; } }

        /// <summary>The procedure that closes a bill run (db/schema.sql).</summary>
        public string BillRunEnd { get { return "BILLING.BILLRUNEND"; } }

        public string IsReadingForDifferentLocation { get { throw new NotSupportedException("Meter readings are not part of the stand-in"); } }

        /// <summary>
        /// The unbilled settlement schedules of the active plans among the plans (keys joined into the
        /// text by the caller) due by @BillingPeriodTo, each with the pay and print orders of its
        /// settlement line-item setup on the plan's bill type and the count of the settlement's later
        /// schedules.
        /// </summary>
        public string ActiveSettlementSchedulesForAccounts(string planKeys)
        {
            return "SELECT Settlement.BUDGETBILLINGPLANKEY, Schedule.SETTLEMENTSCHEDULEKEY, Schedule.SETTLEMENTKEY, Schedule.LINEITEMKEY AS SETTLEMENTLINEITEMKEY, " +
                   "Schedule.SETTLEMENTAMOUNT, Schedule.SCHEDULEDDATE AS SETTLEMENTSCHEDULEDDATE, " +
                   "(SELECT COUNT(*) FROM BILLING.SETTLEMENTSCHEDULE Later WHERE Later.SETTLEMENTKEY = Schedule.SETTLEMENTKEY AND Later.SCHEDULEDDATE > @BillingPeriodTo) AS FUTURESETTLEMENTSCHEDULECOUNT, " +
                   "Schedule.LINEITEMSETUPKEY AS SETTLEMENTLINEITEMSETUPKEY, BTLISU.PRINCIPALPAYORDER, BTLISU.PENALTYPAYORDER, BTLISU.PRINTORDER, LISU.PRINTTEXT, BTLISU.CALCULATIONORDER " +
                   "FROM BILLING.SETTLEMENTSCHEDULE Schedule INNER JOIN BILLING.SETTLEMENT Settlement ON Settlement.SETTLEMENTKEY = Schedule.SETTLEMENTKEY " +
                   "INNER JOIN BILLING.BUDGETBILLINGPLAN BBPlan ON BBPlan.BUDGETBILLINGPLANKEY = Settlement.BUDGETBILLINGPLANKEY " +
                   "INNER JOIN BILLING.LINEITEMSETUP LISU ON LISU.LINEITEMSETUPKEY = Schedule.LINEITEMSETUPKEY " +
                   "INNER JOIN BILLING.BILLTYPELINEITEMSETUP BTLISU ON BTLISU.LINEITEMSETUPKEY = Schedule.LINEITEMSETUPKEY AND BTLISU.BILLTYPEKEY = BBPlan.BILLTYPEKEY " +
                   "WHERE Settlement.BUDGETBILLINGPLANKEY IN (" + planKeys + ") AND BBPlan.STATUS = 'A' AND Schedule.LINEITEMKEY = 1 AND Schedule.SCHEDULEDDATE <= @BillingPeriodTo " +
                   "ORDER BY Schedule.SCHEDULEDDATE, Schedule.SETTLEMENTSCHEDULEKEY";
        }

        /// <summary>The budget billing plans of the accounts (keys joined into the text by the caller) on the bill type, with their setups.</summary>
        public string BudgetBillingPlansForAccounts(int billTypeKey, string accountKeys)
        {
            return "SELECT BBPlan.ACCOUNTKEY, BBPlan.BUDGETBILLINGPLANKEY, BBPlan.BILLTYPEKEY, BBPlan.PLANSTARTDATE, BBPlan.PLANENDDATE, BBPlan.STATUS, " +
                   "BBPlan.NEXTSETTLEMENTDATE, Setup.RECALCULATEDANNUALLYFLAG, Setup.SETTLEDONLASTBILLFLAG, Setup.VARIANCEDISTRIBUTIONPERIOD " +
                   "FROM BILLING.BUDGETBILLINGPLAN BBPlan LEFT JOIN BILLING.BUDGETBILLINGPLANSETUP Setup ON Setup.BUDGETBILLINGPLANSETUPKEY = BBPlan.BUDGETBILLINGPLANSETUPKEY " +
                   "WHERE BBPlan.BILLTYPEKEY = " + billTypeKey + " AND BBPlan.ACCOUNTKEY IN (" + accountKeys + ") ORDER BY BBPlan.ACCOUNTKEY, BBPlan.BUDGETBILLINGPLANKEY";
        }

        /// <summary>
        /// Settlement activities for the bill run: the unbilled schedules due by @BillingPeriodTo of the
        /// accounts' canceled plans on @BillTypeKey (their remaining variance is
        /// settled as a one-off settlement line item); the active plans' schedules come through
        /// ActiveSettlementSchedulesForAccounts.
        /// </summary>
        public string SettlementActivitiesQuery(string accountKeys)
        {
            return "SELECT BBPlan.ACCOUNTKEY, BTLISU.BILLTYPEKEY, BTLISU.CALCULATIONORDER, 1 AS ACCOUNTSERVICEKEY, Schedule.LINEITEMSETUPKEY, " +
                   "LISU.TYPEINDICATOR, LISU.ONEOFFOPTIONINDICATOR, BTLISU.PRINCIPALPAYORDER, BTLISU.PENALTYPAYORDER, BTLISU.PRINTORDER, LISU.PRINTTEXT, " +
                   "BBPlan.BUDGETBILLINGPLANKEY, Schedule.LINEITEMKEY AS SETTLEMENTLINEITEMKEY, Schedule.SETTLEMENTSCHEDULEKEY, " +
                   "Schedule.LINEITEMSETUPKEY AS SETTLEMENTLINEITEMSETUPKEY, Schedule.SETTLEMENTAMOUNT " +
                   "FROM BILLING.SETTLEMENTSCHEDULE Schedule INNER JOIN BILLING.SETTLEMENT Settlement ON Settlement.SETTLEMENTKEY = Schedule.SETTLEMENTKEY " +
                   "INNER JOIN BILLING.BUDGETBILLINGPLAN BBPlan ON BBPlan.BUDGETBILLINGPLANKEY = Settlement.BUDGETBILLINGPLANKEY " +
                   "INNER JOIN BILLING.LINEITEMSETUP LISU ON LISU.LINEITEMSETUPKEY = Schedule.LINEITEMSETUPKEY " +
                   "INNER JOIN BILLING.BILLTYPELINEITEMSETUP BTLISU ON BTLISU.LINEITEMSETUPKEY = Schedule.LINEITEMSETUPKEY AND BTLISU.BILLTYPEKEY = @BillTypeKey " +
                   "WHERE BBPlan.ACCOUNTKEY IN (" + accountKeys + ") AND BBPlan.BILLTYPEKEY = @BillTypeKey AND BBPlan.STATUS = 'C' " +
                   "AND Schedule.LINEITEMKEY = 1 AND Schedule.SCHEDULEDDATE <= @BillingPeriodTo";
        }

        /// <summary>The plan's budgeted amount a bill (@BudgetBillingPlanKey; @BillingPeriodToDate is the bill's period end).</summary>
        public string GetBudgetedAmountQuery(ref DBParameterCollection parameters)
        {
            return "SELECT NVL(BUDGETEDAMOUNT, 0) FROM BILLING.BUDGETBILLINGPLAN WHERE BUDGETBILLINGPLANKEY = @BudgetBillingPlanKey AND PLANSTARTDATE <= @BillingPeriodToDate";
        }

        public string InsertSettlementTransactions { get { throw new NotSupportedException(BudgetBillingNotHere); } }

        public string UpdateSettlementSchedulesLineItemKey { get { throw new NotSupportedException(BudgetBillingNotHere); } }

        public string UpdateCumulativeVarianceForBillRun { get { throw new NotSupportedException(BudgetBillingNotHere); } }
    }
}
