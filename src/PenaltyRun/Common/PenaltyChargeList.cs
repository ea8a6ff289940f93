/*
 * Saves the charges of one penalty detail in list order, combining their results and stopping at
 * the first failure so later charges are not attempted.
 */
using System.Collections.Generic;
using Welririx.Core;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    public class PenaltyChargeList : List<PenaltyCharge>
    {
        public Result SaveCharges(LineItem lineItem, int lineItemPenaltyKey)
        {
            Result result = Result.Success;
            foreach (var charge in this)
            {
                result += charge.SaveCharge();
                if (!result.IsSuccess) break;
            }
            return result;
        }
    }
}
