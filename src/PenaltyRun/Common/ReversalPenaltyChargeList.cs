/*
 * Saves each reversal charge in order with the same cloned penalty. At the first failure it adds
 * an error carrying the failed description and stops; rows already inserted stay in place.
 */
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    public class ReversalPenaltyChargeList : List<ReversalPenaltyCharge>
    {
        public Result SaveReverseTransactions(IPenalty clonedPenalty)
        {
            Result result = Result.Success;
            foreach (ReversalPenaltyCharge reversePenalty in this)
            {
                result += reversePenalty.SaveReverseTransactions(clonedPenalty);
                if (result.HasFailed)
                {
                    result += new Result(this, 1810018, ResultSeverity.Error, "Error occurred in SaveReverseTransactions()." + result.Description);
                    break;
                }
            }
            return result;
        }
    }
}
