using System;
using System.Data;

using Welririx.Core;
using Welririx.Core.Business;

using Welririx.Billing.BatchProcesses.BillGeneration.Common;

namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems
{
    /// <summary>
    /// This class represents the individual PaymentReversal line items displayed on the PaymentReversal section of
    /// the Bill, as well as other areas where lineitems are displayed such as the work tray lineitem
    /// list for example, or any report displaying lineitems.
    /// </summary>
    public class PaymentReversalLineItem : BaseLineItem
    {
        /// <summary>
        /// Gets or sets the PaymentReversal
        /// </summary>
        public int PaymentReversal { get; set; }

        /// <summary>
        /// Gets a value indicating whether the payment reversal can be saved or not. 
        /// </summary>
        protected override bool CanPostSave
        {
            // Post-save runs only for a reversal whose key is set.
            get
            {
                return this.PaymentReversal > 1;
            }
        }

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="typeIndicator">
        /// the lineitem type indicator
        /// </param>
        public PaymentReversalLineItem(LineItemSetupTypeIndicator typeIndicator)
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

            // The key is read before the try block, so a bad or missing PAYMENTKEY column throws
            // out of this method instead of being turned into an error Result.
            int paymentKey = Converter.CastToInt(accountActivityRow["PAYMENTKEY"]);

            try
            {
                this.Bill = bill;
                returnValue += this.GeneratePayReversalDetails(accountActivityRow);

                if (returnValue.IsSuccess)
                {
                    if (paymentKey > 1)
                    {
                        // The list key joins the payment key and the setup key, as in
                        // "PAYMENTKEY:LineItemSetupKey", the same way as for payment items.
                        string lineItemKey = paymentKey.ToString() + ":" +
                            Converter.CastToInt(accountActivityRow["LineItemSetupKey"]).ToString();

                        UpdateLineItemDetailsInList(lineItemKey, this);
                        // A reversal that passes the key check is always marked paid.
                        IsPaid = true;
                    }
                    else
                    {
                        returnValue += new Result(this,
                            2519980L,
                            ResultSeverity.Error,
                            "PaymentKey is not set in PaymentReversalLineItem::ProcessAccountActivity(). Account Activity may be out of sync with this line item type.");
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
                    "System exception occurred in PaymentReversalLineItem::ProcessAccountActivity() creating " +
                    this.PrintText + " with key " + this.LineItemSetupKey,
                    ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Generate the Payment Reversal Line Item details
        /// </summary>
        /// <param name="accountActivityRow">
        /// the account activity row to process
        /// </param>
        /// <returns>
        /// the result of generating the reversal line item details
        /// </returns>
        protected Result GeneratePayReversalDetails(DataRow accountActivityRow)
        {
            Result returnValue = Result.Success;

            returnValue += this.GenerateLineItemDetails(
                accountActivityRow,
                this);

            if (returnValue.IsSuccess)
            {
                int paymentKey = Converter.CastToInt(accountActivityRow["PAYMENTKEY"]);
                decimal paymentAmount = NullDefault.DecimalDefault;
                // The amount comes from the bill type's reversal lookup, not from the activity
                // row. This call takes its arguments in a different order from the payment lookup.
                returnValue += this.Bill.BillType.GetPaymentReversalAmount(
                    paymentKey,
                    this.Bill.AccessUser,
                    ref paymentAmount);

                // If the lookup fails, Amount and PaymentReversal keep their earlier values.
                if (returnValue.IsSuccess)
                {
                    this.Amount = paymentAmount;
                    this.PaymentReversal = paymentKey;
                }
            }

            return returnValue;
        }
        #endregion
    }
}
