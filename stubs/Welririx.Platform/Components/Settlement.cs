// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A budget-billing settlement (BILLING.SETTLEMENT) and its schedules (BILLING.SETTLEMENTSCHEDULE):
    /// the plan's variance (actual less billed amount of its variant line items) on the bill and on its
    /// earlier posted bills not yet settled, per settlement line-item setup, scheduled in full on the
    /// settlement date when the plan settles on its last bill, otherwise in equal parts over as many
    /// following bill periods as the plan's variance distribution period.
    /// </summary>
    public class Settlement : Component, ISettlement
    {
        public Settlement(IAccessUser user) : base(user)
        {
        }

        public int SettlementKey { get; set; }
        public DateTime SettlementDate { get; set; }

        public Result SetSchedule(int budgetBillingPlanKey, bool settleOnLastBill, IBill bill, SettlementType settlementType)
        {
            try
            {
                var variances = new Dictionary<int, decimal>();
                foreach (var lineItem in bill.LineItems.Where(l => l.IsVariant))
                    Add(variances, lineItem.LineItemSetup.LineItemSetupKey, lineItem.ActualAmount - lineItem.LineItemAmount);
                foreach (DataRow row in Query(
                    "SELECT LISU.SETTLEMENTLINEITEMSETUPKEY, L.ACTUALAMT - L.LINEITEMAMT AS VARIANCE FROM BILLING.BILL B " +
                    "INNER JOIN BILLING.LINEITEM L ON L.BILLKEY = B.BILLKEY INNER JOIN BILLING.LINEITEMSETUP LISU ON LISU.LINEITEMSETUPKEY = L.LINEITEMSETUPKEY " +
                    "WHERE B.BUDGETBILLINGPLANKEY = @Plan AND B.BILLKEY <> @Bill AND B.SETTLEMENTKEY <= 1 AND UPPER(B.POSTEDFLAG) = 'Y' AND UPPER(L.VARIANTFLAG) = 'Y'",
                    P("Plan", budgetBillingPlanKey), P("Bill", bill.BillKey)).Rows)
                    Add(variances, Converter.CastToInt(row["SETTLEMENTLINEITEMSETUPKEY"]), Converter.ConvertToDecimal(row["VARIANCE"]));

                SettlementKey = Converter.CastToInt(Scalar("SELECT BILLING.ZEQ_SETTLEMENT.NEXTVAL FROM DUAL"));
                Execute("INSERT INTO BILLING.SETTLEMENT (SETTLEMENTKEY, BUDGETBILLINGPLANKEY, SETTLEMENTDATE, SETTLEMENTTYPE) VALUES (@Key, @Plan, @Date, @Type)",
                    P("Key", SettlementKey), P("Plan", budgetBillingPlanKey), P("Date", SettlementDate), P("Type", (int)settlementType));
                Execute("UPDATE BILLING.BILL SET SETTLEMENTKEY = @Key WHERE BUDGETBILLINGPLANKEY = @Plan AND BILLKEY <> @Bill AND SETTLEMENTKEY <= 1 AND UPPER(POSTEDFLAG) = 'Y'",
                    P("Key", SettlementKey), P("Plan", budgetBillingPlanKey), P("Bill", bill.BillKey));

                int parts = 1;
                if (!settleOnLastBill)
                    parts = Math.Max(1, Converter.CastToInt(Scalar(
                        "SELECT NVL(S.VARIANCEDISTRIBUTIONPERIOD, 1) FROM BILLING.BUDGETBILLINGPLAN P LEFT JOIN BILLING.BUDGETBILLINGPLANSETUP S " +
                        "ON S.BUDGETBILLINGPLANSETUPKEY = P.BUDGETBILLINGPLANSETUPKEY WHERE P.BUDGETBILLINGPLANKEY = @Plan", P("Plan", budgetBillingPlanKey))));
                int periodDays = (bill.BillingPeriodToDate - bill.BillingPeriodFromDate).Days + 1;
                foreach (var variance in variances.Where(v => v.Value != 0))
                {
                    decimal part = Math.Round(variance.Value / parts, 2);
                    for (int i = 1; i <= parts; i++)
                    {
                        decimal amount = i < parts ? part : variance.Value - part * (parts - 1);
                        DateTime scheduled = settleOnLastBill ? SettlementDate : SettlementDate.AddDays(periodDays * i);
                        Execute("INSERT INTO BILLING.SETTLEMENTSCHEDULE (SETTLEMENTSCHEDULEKEY, SETTLEMENTKEY, LINEITEMSETUPKEY, SETTLEMENTAMOUNT, SCHEDULEDDATE) " +
                                "VALUES (BILLING.ZEQ_SETTLEMENTSCHEDULE.NEXTVAL, @Key, @Setup, @Amount, @Date)",
                            P("Key", SettlementKey), P("Setup", variance.Key), P("Amount", amount), P("Date", scheduled));
                    }
                }
                // The plan's next settlement falls a year on.
                Execute("UPDATE BILLING.BUDGETBILLINGPLAN SET NEXTSETTLEMENTDATE = ADD_MONTHS(NEXTSETTLEMENTDATE, 12) WHERE BUDGETBILLINGPLANKEY = @Plan",
                    P("Plan", budgetBillingPlanKey));
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "Settlement of budget billing plan " + budgetBillingPlanKey + " could not be scheduled", e);
            }
        }

        private static void Add(Dictionary<int, decimal> variances, int settlementSetupKey, decimal variance)
        {
            decimal sum;
            variances.TryGetValue(settlementSetupKey, out sum);
            variances[settlementSetupKey] = sum + variance;
        }
    }
}
