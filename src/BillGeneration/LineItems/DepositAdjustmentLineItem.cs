namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems
{
    using System;
    using System.Data;

    using Welririx.Core;

    using Common;

    /// <summary>
    /// This class represents the individual DepositAdjustment line items displayed on the DepositAdjustment section of
    /// the Bill, as well as other areas where lineitems are displayed such as the work tray lineitem
    /// list for example, or any report displaying lineitems.
    /// </summary>
    public class DepositAdjustmentLineItem : BaseLineItem
    {
        /// <summary>
        /// Gets or sets the DepositAdjustment
        /// </summary>
        public int DepositAdjustment { get; set; }

        /// <summary>
        /// Gets a value indicating whether the deposit adjustment can be saved or not. 
        /// </summary>
        protected override bool CanPostSave
        {
            // Unlike the fee items, post-save always runs for a deposit adjustment, whatever its
            // key is.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="typeIndicator">
        /// the lineitem type indicator
        /// </param>
        public DepositAdjustmentLineItem(LineItemSetupTypeIndicator typeIndicator)
        {
            TypeIndicator = typeIndicator;
            IsPaid = false;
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

            // The key comes from DEPOSITADJUSTMENTKEY, not from a payment. It is read before the
            // try block, so a bad or missing column throws out of this method.
            int paymentKey = Converter.CastToInt(accountActivityRow["DEPOSITADJUSTMENTKEY"]);

            try
            {
                this.Bill = bill;
                returnValue += this.GenerateDepositAdjDetails(accountActivityRow);

                if (returnValue.IsSuccess)
                {
                    // A key of 1 or below is reported as an error. The amount and paid status set
                    // before this check stay on the item.
                    if (paymentKey > 1)
                    {
                        UpdateLineItemDetailsInList(paymentKey.ToString(), this);
                        // This assignment leaves IsPaid unchanged. It still holds the value parsed
                        // from DepositAdjustmentIsPaid.
                        IsPaid = IsPaid && IsPaid;
                    }
                    else
                    {
                        returnValue += new Result(this,
                            2519980L,
                            ResultSeverity.Error,
                            "DepositAdjustmentKey is not set in DepositAdjustmentLineItemList::ProcessAccountActivity(). Account Activity may be out of sync with this line item type.");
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
                    "System exception occurred in DepositAdjustmentLineItemList::ProcessAccountActivity() creating " +
                    this.PrintText + " with key " + this.LineItemSetupKey,
                    ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Generate the DepositAdjustment Line Item details
        /// </summary>
        /// <param name="accountActivityRow">
        /// the account activity row to process
        /// </param>
        /// <returns>
        /// the result of generating the DepositAdjustment line item details
        /// </returns>
        protected Result GenerateDepositAdjDetails(DataRow accountActivityRow)
        {
            Result returnValue = Result.Success;

            // The base details are filled in first. The adjustment fields are set only when that
            // step succeeds.
            returnValue += this.GenerateLineItemDetails(
                accountActivityRow,
                this);

            if (returnValue.IsSuccess)
            {
                this.Amount = Convert.ToDecimal(accountActivityRow["DepositAdjustmentAmount"]);
                // The paid flag is parsed from a string column through Converter.StringToBoolean,
                // not by comparing to "P" as the fee items do.
                this.IsPaid = Converter.StringToBoolean(Converter.CastToString(accountActivityRow["DepositAdjustmentIsPaid"]));
                this.DepositAdjustment = Converter.CastToInt(accountActivityRow["DEPOSITADJUSTMENTKEY"]);
            }

            return returnValue;
        }
        #endregion
    }
}
