// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core.Data;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>The billing server's own queries and procedure names.</summary>
    public class BillingQueryService
    {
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

        /// <summary>
        /// Posting: one charge transaction (@TypeCharge, @TypePrincipal) for each settlement line item
        /// (its setup's one-off option @OneOffOption) of the run's unposted bills of the batch.
        /// </summary>
        public string InsertSettlementTransactions
        {
            get
            {
                return "INSERT INTO BILLING.ACCTTRAN (LINEITEMKEY, REFTRANNO, TRANAMT, TRANSACTIONTYPE, TRANSACTIONDESIGNATOR, ACCOUNTKEY, ADJUSTMENTKEY, TRANBY, TRANDATE, ADDBY) " +
                       "SELECT LineItem.LINEITEMKEY, 1, LineItem.LINEITEMAMT, @TypeCharge, @TypePrincipal, Bill.ACCOUNTKEY, 1, @EmployeeId, @TransactionDateTime, @UserName " +
                       "FROM BILLING.BILL Bill INNER JOIN BILLING.LINEITEM LineItem ON LineItem.BILLKEY = Bill.BILLKEY " +
                       "INNER JOIN BILLING.LINEITEMSETUP LISU ON LISU.LINEITEMSETUPKEY = LineItem.LINEITEMSETUPKEY AND LISU.ONEOFFOPTIONINDICATOR = @OneOffOption " +
                       "WHERE Bill.BILLRUNKEY = @BillRunKey AND Bill.BATCHIDENTIFIER = @BatchIdentifier AND UPPER(Bill.POSTEDFLAG) = @Posted";
            }
        }

        /// <summary>
        /// Posting: the unbilled settlement schedules due by @BillingPeriodToDate get the line item
        /// of their setup on their plan account's unposted bill of the run (@BillRunKey).
        /// </summary>
        public string UpdateSettlementSchedulesLineItemKey
        {
            get
            {
                return "UPDATE BILLING.SETTLEMENTSCHEDULE Schedule, BILLING.SETTLEMENT Settlement, BILLING.BUDGETBILLINGPLAN BBPlan, BILLING.BILL Bill, BILLING.LINEITEM LineItem " +
                       "SET Schedule.LINEITEMKEY = LineItem.LINEITEMKEY " +
                       "WHERE Settlement.SETTLEMENTKEY = Schedule.SETTLEMENTKEY AND BBPlan.BUDGETBILLINGPLANKEY = Settlement.BUDGETBILLINGPLANKEY " +
                       "AND Bill.ACCOUNTKEY = BBPlan.ACCOUNTKEY AND Bill.BILLRUNKEY = @BillRunKey AND UPPER(Bill.POSTEDFLAG) = 'N' " +
                       "AND LineItem.BILLKEY = Bill.BILLKEY AND LineItem.LINEITEMSETUPKEY = Schedule.LINEITEMSETUPKEY " +
                       "AND Schedule.LINEITEMKEY = 1 AND Schedule.SCHEDULEDDATE <= @BillingPeriodToDate";
            }
        }

        /// <summary>
        /// Posting: each unposted budgeted bill of the run (@billrunkey) gets its plan's cumulative
        /// variance: the variances of the plan's posted bills before it and its own.
        /// </summary>
        public string UpdateCumulativeVarianceForBillRun
        {
            get
            {
                return "UPDATE BILLING.BILL Budgeted SET CUMVARIAMT = (SELECT SUM(PlanBill.VARIAMT) FROM BILLING.BILL PlanBill " +
                       "WHERE PlanBill.BUDGETBILLINGPLANKEY = Budgeted.BUDGETBILLINGPLANKEY AND (PlanBill.BILLKEY = Budgeted.BILLKEY " +
                       "OR UPPER(PlanBill.POSTEDFLAG) = 'Y' AND PlanBill.BILLKEY < Budgeted.BILLKEY)) " +
                       "WHERE Budgeted.BILLRUNKEY = @billrunkey AND Budgeted.BUDGETBILLINGPLANKEY > 1 AND UPPER(Budgeted.POSTEDFLAG) = 'N'";
            }
        }
    }
}
