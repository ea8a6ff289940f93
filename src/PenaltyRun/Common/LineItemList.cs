/*
 * Builds a bill's line items from data rows and runs calculation and saving across them, stopping
 * at the first failure. Penalty and interest totals are summed from each item's details. Load
 * keeps only items with a positive amount that also pass the bill's minimum charge check, and logs
 * the rest.
 */
using System;
using System.Data;
using System.Linq;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;


namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    public class LineItemList : LineItemBaseList
    {
        #region Methods

        public override Result Load(DataRowCollection lineItems, Bill bill)
        {
            var result = Result.Success;

            try
            {
                foreach (DataRow row in lineItems)
                {
                    var newline = new LineItem(row, bill);
                    // Items whose amount is not above the sentinel, including paid items that
                    // GetLineItemAmount leaves at it, are logged and skipped.
                    if (newline.LineItemAmount > NullDefault.DecimalDefault)
                    {
                        if (bill.CheckMinChargeAmount(newline.LineItemAmount))
                        {
                            Add(newline);
                        }
                        else
                        {
                            ProcessLog.Publish(this, "Line Item Amount is less than Bill Type Minimum Charge Amount.");
                        }
                    }
                    else
                        ProcessLog.Publish(this, "Line Item Amount is 0.00 on Bill " + bill.BillKey +
                                                 " nothing to penalize.");
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing column or unparsable enum text, ends the load
                // as an error result. Items added before the exception stay in the list.
                result += new Result(this, 1810018L,
                                             ResultSeverity.Error,
                                             String.Format("Exception occurred in {0}():", "LineItemList.Load"), ex);
            }
            return result;
        }

        public override Result Calculate()
        {
            var result = Result.Success;
            // The loop casts each entry to LineItem, so the list must hold only LineItem
            // instances.
            foreach (LineItem lineItem in this)
            {
                result += lineItem.Calculate();

                // The result is cumulative, so items after the first failure are not calculated.
                if (result.HasFailed)
                    break;
            }
            return result;
        }

        public override Result Save()
        {
            var result = Result.Success;
            foreach (LineItem lineItem in this)
            {
                result += lineItem.Save();
                if (result.HasFailed)
                    break;
            }
            return result;
        }

        public override decimal CalculatePenaltyAmount()
        {
            // Each PenaltyAmount read re-sums that item's penalty details.
            return this.Sum(x => ((LineItem) x).PenaltyAmount);
        }

        public override decimal CalculateInterestAmount()
        {
            return this.Sum(x => ((LineItem) x).InterestAmount);
        }

        #endregion Methods
    }
}
