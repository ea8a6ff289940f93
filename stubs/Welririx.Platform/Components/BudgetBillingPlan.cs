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
    /// A budget billing plan (BILLING.BUDGETBILLINGPLAN) as a bill refers to it, and the settlement
    /// (BILLING.SETTLEMENT, BILLING.SETTLEMENTSCHEDULE) of a bill that a cancel/re-bill reverses. A
    /// schedule is still open while it has no line item (LINEITEMKEY 1).
    /// </summary>
    public class BudgetBillingPlan : Component, IBudgetBillingPlan
    {
        public BudgetBillingPlan(IAccessUser user) : base(user)
        {
        }

        public int BudgetBillingPlanKey { get; set; }

        /// <summary>
        /// Replaces the reversed bill's variances in its settlement by the re-bill's (by settlement
        /// line-item setup): the difference is spread in equal parts over the setup's open
        /// schedules (the rounding rest on the last), or scheduled on the settlement's next open
        /// date where the setup has none. A bill in no settlement has nothing to redistribute.
        /// </summary>
        public Result ReDistributeVarianceForCancelRebill(IBill reversedBill, IDictionary<int, decimal> varianceList)
        {
            int settlementKey = reversedBill.Settlement.SettlementKey;
            if (settlementKey <= 1)
                return Result.Success;
            try
            {
                var differences = new Dictionary<int, decimal>(varianceList);
                foreach (DataRow row in Query(
                    "SELECT LISU.SETTLEMENTLINEITEMSETUPKEY, SUM(L.ACTUALAMT - L.LINEITEMAMT) AS VARIANCE FROM BILLING.LINEITEM L " +
                    "INNER JOIN BILLING.LINEITEMSETUP LISU ON LISU.LINEITEMSETUPKEY = L.LINEITEMSETUPKEY " +
                    "WHERE L.BILLKEY = @Bill AND UPPER(L.VARIANTFLAG) = 'Y' GROUP BY LISU.SETTLEMENTLINEITEMSETUPKEY",
                    P("Bill", reversedBill.BillKey)).Rows)
                {
                    int setupKey = Converter.CastToInt(row["SETTLEMENTLINEITEMSETUPKEY"]);
                    decimal variance;
                    differences.TryGetValue(setupKey, out variance);
                    differences[setupKey] = variance - Converter.ConvertToDecimal(row["VARIANCE"]);
                }

                foreach (var difference in differences.Where(d => d.Value != 0))
                {
                    var open = Query("SELECT SETTLEMENTSCHEDULEKEY FROM BILLING.SETTLEMENTSCHEDULE WHERE SETTLEMENTKEY = @Settlement AND LINEITEMSETUPKEY = @Setup AND LINEITEMKEY <= 1 " +
                                     "ORDER BY SCHEDULEDDATE, SETTLEMENTSCHEDULEKEY", P("Settlement", settlementKey), P("Setup", difference.Key)).Rows
                                     .Cast<DataRow>().Select(r => Converter.CastToInt(r["SETTLEMENTSCHEDULEKEY"])).ToList();
                    if (open.Count == 0)
                    {
                        Execute("INSERT INTO BILLING.SETTLEMENTSCHEDULE (SETTLEMENTSCHEDULEKEY, SETTLEMENTKEY, LINEITEMSETUPKEY, SETTLEMENTAMOUNT, SCHEDULEDDATE) " +
                                "SELECT BILLING.ZEQ_SETTLEMENTSCHEDULE.NEXTVAL, S.SETTLEMENTKEY, @Setup, @Amount, " +
                                "NVL((SELECT MIN(SCHEDULEDDATE) FROM BILLING.SETTLEMENTSCHEDULE WHERE SETTLEMENTKEY = S.SETTLEMENTKEY AND LINEITEMKEY <= 1), S.SETTLEMENTDATE) " +
                                "FROM BILLING.SETTLEMENT S WHERE S.SETTLEMENTKEY = @Settlement",
                            P("Settlement", settlementKey), P("Setup", difference.Key), P("Amount", difference.Value));
                        continue;
                    }
                    decimal part = Math.Round(difference.Value / open.Count, 2);
                    for (int i = 0; i < open.Count; i++)
                        Execute("UPDATE BILLING.SETTLEMENTSCHEDULE SET SETTLEMENTAMOUNT = SETTLEMENTAMOUNT + @Amount WHERE SETTLEMENTSCHEDULEKEY = @Key",
                            P("Amount", i + 1 < open.Count ? part : difference.Value - part * (open.Count - 1)), P("Key", open[i]));
                }
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "Variances of bill " + reversedBill.BillKey + " could not be redistributed in settlement " + settlementKey, e);
            }
        }

        /// <summary>Whether the reversed bill is in a settlement that has no open schedule left.</summary>
        public Result IsFullySettled(IBill reversedBill, out bool isFullySettled)
        {
            isFullySettled = false;
            int settlementKey = reversedBill.Settlement.SettlementKey;
            if (settlementKey <= 1)
                return Result.Success;
            try
            {
                isFullySettled = Converter.CastToInt(Scalar(
                    "SELECT COUNT(*) FROM BILLING.SETTLEMENT S WHERE S.SETTLEMENTKEY = @Settlement AND NOT EXISTS " +
                    "(SELECT 1 FROM BILLING.SETTLEMENTSCHEDULE O WHERE O.SETTLEMENTKEY = S.SETTLEMENTKEY AND O.LINEITEMKEY <= 1)",
                    P("Settlement", settlementKey))) > 0;
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 2, ResultSeverity.Error, "Settlement " + settlementKey + " of bill " + reversedBill.BillKey + " could not be read", e);
            }
        }
    }
}
