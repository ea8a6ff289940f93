/*
 * Builds a bill line item from one adjustment account-activity row. ProcessAccountActivity
 * attaches the bill and calls GenerateAdjustmentDetails, which copies the shared row columns
 * through the base class and then sets the amount, adjustment key and paid state. Only when that
 * succeeds and the row's adjustment key is above 1 is the item handed to the base list-merge step.
 * Any other outcome comes back as an error Result rather than an exception.
 */
using System;
using System.Data;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems
{
    public class AdjustmentLineItem : BaseLineItem
    {
        #region Properties

        public int Adjustment { get; set; }

        /// <summary>
        /// Returning true lets the base SaveAccountActivities queue the update of this item's
        /// account-activity rows once the line item insert has succeeded.
        /// </summary>
        protected override bool CanPostSave
        {
            get { return true; }
        }

        public bool IsLineItemAdjustment { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// IsPaid starts false here, replacing the base constructor's true, so an adjustment stays
        /// unpaid unless GenerateAdjustmentDetails decides otherwise.
        /// </summary>
        public AdjustmentLineItem(LineItemSetupTypeIndicator typeIndicator)
        {
            TypeIndicator = typeIndicator;
            IsPaid = false;
            IsLineItemAdjustment = false;
        }

        #endregion

        #region Methods

        public override Result ProcessAccountActivity(DataRow accountActivityRow, Bill bill)
        {
            var res = Result.Success;
            // This read sits before the try block, so a row without an ADJUSTMENTKEY column throws
            // out of the method instead of becoming the 2519999 Result below.
            int cashKey = Converter.CastToInt(accountActivityRow["ADJUSTMENTKEY"]);
            try
            {
                Bill = bill;
                res += GenerateAdjustmentDetails(accountActivityRow);
                if (res.IsSuccess)
                {
                    if (cashKey > 1)
                    {
                        //AccountActivity key is used as a stand in for the list key for Transaction Line Items
                        UpdateLineItemDetailsInList(cashKey.ToString(), this);
                        IsPaid = IsPaid && IsPaid;
                    }
                    else
                    {
                        res = res +
                                 new Result(this, 2519980, ResultSeverity.Error,
                                     "AdjustmentKey is not set in AdjustmentLineItem::ProcessAccountActivity(). Account Activity may be out of sync with this line item type.");
                    }
                }
            }
            catch (Exception err)
            {
                res = res + new Result(this, 2519999, ResultSeverity.Error,
                    "System exception occurred in AdjustmentLineItem::ProcessAccountActivity() creating " + PrintText +
                    " with key " + LineItemSetupKey, err);
            }

            return res;
        }

        protected Result GenerateAdjustmentDetails(DataRow accountActivityRow)
        {
            Result result = Result.Success;
            result += GenerateLineItemDetails(accountActivityRow, this);
            if (result.IsSuccess)
            {
                Amount = Convert.ToDecimal(accountActivityRow["AdjustmentAmount"]);
                Adjustment = Converter.CastToInt(accountActivityRow["ADJUSTMENTKEY"]);
                // An amount below NullDefault.DecimalDefault, or an AdjustmentLineItem value above
                // 1, marks the item as a paid line-item adjustment. The base IsFYILineItem then
                // treats such an item as information only. Every other row takes its paid state
                // from the AdjustmentIsPaid column.
                if (Amount < NullDefault.DecimalDefault ||
                    Converter.CastToInt(accountActivityRow["AdjustmentLineItem"]) > 1)
                {
                    IsPaid = true;
                    IsLineItemAdjustment = true;
                }
                else
                {
                    IsPaid =
                        Converter.StringToBoolean(Converter.CastToString(accountActivityRow["AdjustmentIsPaid"]));
                }
            }
            return result;
        }

        #endregion
    }
}
