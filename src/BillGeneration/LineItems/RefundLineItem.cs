using System;
using System.Data;

using Welririx.Core;

using Welririx.Billing.BatchProcesses.BillGeneration.Common;

namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems
{
    /// <summary>
    /// This class represents the individual Refund line items displayed on the Refund section of
    /// the Bill, as well as other areas where lineitems are displayed such as the work tray lineitem
    /// list for example, or any report displaying lineitems.
    /// </summary>
    public class RefundLineItem : BaseLineItem
    {
        /// <summary>
        /// This field backs Refund. ProcessAccountActivity sets it before any other work, so
        /// CanPostSave sees the row's key even when processing later fails.
        /// </summary>
        int _refundKey;

        /// <summary>
        /// gets or sets the refund
        /// </summary>
        public int Refund
        {
            get { return _refundKey; }
            set { _refundKey = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the refund can be saved or not. If the refund is
        /// greater than 1, then the refund can be saved.
        /// </summary>
        protected override bool CanPostSave
        {
            get
            {
                // Post-save work runs only when the refund key is above 1.
                return this.Refund > 1;
            }
        }

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="typeIndicator">
        /// the lineitem type indicator
        /// </param>
        public RefundLineItem(LineItemSetupTypeIndicator typeIndicator)
        {
            TypeIndicator = typeIndicator;
            // This constructor does not set IsPaid. The item is marked paid only after a
            // successful process.
            SkipEvaluatingUserException = true;
        }

        #region Public Methods

        /// <summary>
        /// Process a account activity row in appropriate Billing Account Detail and
        /// Bill Detail, assign it to an appropriate property in this class
        /// </summary>
        /// <param name="accountActivityRow">
        /// the DataRow to be processed
        /// </param>
        /// <param name="bill">
        /// the bill holding this lineitem and the original accountkey data
        /// </param>
        /// <returns>
        /// the result of running this method
        /// </returns>
        public override Result ProcessAccountActivity(
            DataRow accountActivityRow,
            Bill bill)
        {
            Result returnValue = Result.Success;

            // The field is written before the try block, so a bad or missing REFUNDKEY column
            // throws out of this method instead of being turned into an error Result.
            _refundKey = Converter.CastToInt(accountActivityRow["REFUNDKEY"]);

            try
            {
                this.Bill = bill;
                returnValue += this.GenerateRefundDetails(accountActivityRow);

                if (returnValue.IsSuccess)
                {
                    // A key of 1 or below is reported as an error. Otherwise the item is listed
                    // and always marked paid.
                    if (_refundKey > 1)
                    {
                        UpdateLineItemDetailsInList(_refundKey.ToString(), this);
                        IsPaid = true;
                    }
                    else
                    {
                        returnValue += new Result(this,
                            2519980L,
                            ResultSeverity.Error,
                            "RefundKey is not set in RefundLineItem::ProcessAccountActivity(). Account Activity may be out of sync with this line item type.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown after the key is read is turned into an error Result, so
                // callers must check the result because nothing is rethrown.
                returnValue += new Result(
                    this,
                    2519999L,
                    ResultSeverity.Error,
                    "System exception occurred in RefundLineItem::ProcessAccountActivity() creating " +
                    this.PrintText + " with key " + this.LineItemSetupKey,
                    ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Generate the Refund Line Item details
        /// </summary>
        /// <param name="accountActivityRow">
        /// the account activity row to process
        /// </param>
        /// <returns>
        /// the result of generating the refund line item details
        /// </returns>
        protected Result GenerateRefundDetails(DataRow accountActivityRow)
        {
            Result returnValue = Result.Success;

            returnValue += this.GenerateLineItemDetails(
                accountActivityRow,
                this);

            if (returnValue.IsSuccess)
            {
                // The amount is read straight from RefundAmount. Convert.ToDecimal throws on a
                // DBNull value, and that exception becomes an error Result in the caller.
                this.Amount = Convert.ToDecimal(accountActivityRow["RefundAmount"]);
            }

            return returnValue;
        }
        #endregion
    }
}// END NAMESPACE Welririx.Billing.BatchProcesses.BillGeneration.LineItems
