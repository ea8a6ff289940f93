/*
 * Holds the reversal line items of one bill and drives them as a group. Load builds an item per
 * data row. Calculate and Save call each item in order and stop at the first failure. The two
 * totals add up the items' adjustment amounts. Save relies on Calculate having already run on the
 * same items.
 */
using System;
using System.Data;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    public class ReversalLineItemList : LineItemBaseList
    {
        public override Result Load(DataRowCollection lineItems, Bill bill)
        {
            Result result = Result.Success;

            try
            {
                foreach (DataRow row in lineItems)
                {
                    ReversalLineItem reversedLineItem = new ReversalLineItem(row, bill);
                    // A row is kept only if its penalty or interest charge is above
                    // NullDefault.DecimalDefault. The first row with neither ends loading with an
                    // error, and items added before it remain in the list.
                    if (reversedLineItem.PenaltyChargeAmount > NullDefault.DecimalDefault || reversedLineItem.InterestChargeAmount > NullDefault.DecimalDefault)
                    {
                        Add(reversedLineItem);
                    }
                    else
                    {
                        result += new Result(-1, ResultSeverity.Error, " Penalty/Interest Charge Amount is 0.00 on Bill " + bill.BillKey + " nothing to reverse.");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                result += new Result(this, 1810018, ResultSeverity.Error, "Exception occurred in LineItemList.Load():", ex);
            }

            return result;
        }

        public override Result Calculate()
        {
            Result result = Result.Success;

            foreach (ReversalLineItem reversedLineItem in this)
            {
                result += reversedLineItem.Calculate();

                // The result accumulates across items, so one failure stops the loop and later
                // items are not calculated.
                if (result.HasFailed)
                {
                    break;
                }
            }

            return result;
        }

        public override Result Save()
        {
            Result result = Result.Success;

            foreach (ReversalLineItem reversedLineItem in this)
            {
                result += reversedLineItem.Save();

                if (result.HasFailed)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Sums PenaltyAdjustmentAmount as recomputed now. This includes items whose value was not
        /// negative and so produced no charge.
        /// </summary>
        public override decimal CalculatePenaltyAmount()
        {
            decimal totalPenaltyAmount = NullDefault.DecimalDefault;

            foreach (ReversalLineItem reversalLineItem in this)
            {
                totalPenaltyAmount += reversalLineItem.PenaltyAdjustmentAmount;
            }

            return totalPenaltyAmount;
        }

        /// <summary>
        /// Same as CalculatePenaltyAmount, using each item's InterestAdjustmentAmount.
        /// </summary>
        public override decimal CalculateInterestAmount()
        {
            decimal totalInterestAmount = NullDefault.DecimalDefault;

            foreach (ReversalLineItem reversalLineItem in this)
            {
                totalInterestAmount += reversalLineItem.InterestAdjustmentAmount;
            }

            return totalInterestAmount;
        }
    }
}
