namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems.CDR
{
    using System;
    using System.Data;

    using Welririx.Core;

    using Common;

    /// <summary>
    /// This class represents the individual AtCostFee line items displayed on the AtCostFee section of
    /// the Bill, as well as other areas where lineitems are displayed such as the work tray lineitem
    /// list for example, or any report displaying lineitems.
    /// </summary>
    public class AtCostFeeLineItem : BaseLineItem
    {
        /// <summary>
        /// Gets or sets the quantity applied to the AtCostFeeAmount.
        /// </summary>
        public double Quantity { get; set; }

        /// <summary>
        /// Gets or sets the AtCostCharge (AppFeeKey) for this AtCostFee LineItem
        /// </summary>
        public int AtCostCharge { get; set; }

        /// <summary>
        /// Gets a value indicating whether the AtCostCharge can be saved or not. If the AtCostCharge is
        /// greater than 1, then the AtCostCharge can be saved.
        /// </summary>
        protected override bool CanPostSave
        {
            // Post-save work runs only when AtCostCharge, which is read from APPFEEKEY, is above
            // 1.
            get
            {
                return this.AtCostCharge > 1;
            }
        }

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="typeIndicator">
        /// the lineitem type indicator
        /// </param>
        public AtCostFeeLineItem(LineItemSetupTypeIndicator typeIndicator)
        {
            this.TypeIndicator = typeIndicator;
            this.IsPaid = false;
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

            // The key is read before the try block, so a missing APPFEEKEY column or a bad value
            // throws out of this method instead of being turned into an error Result.
            int atCostKey = Converter.CastToInt(accountActivityRow["APPFEEKEY"]);

            try
            {
                this.Bill = bill;
                returnValue += this.GenerateAtCostFeeDetails(accountActivityRow);

                if (returnValue.IsSuccess)
                {
                    // A key of 1 or below is reported as an error. The details filled in by
                    // GenerateAtCostFeeDetails stay on the item and are not rolled back.
                    if (atCostKey > 1)
                    {
                        UpdateLineItemDetailsInList(atCostKey.ToString(), this);
                        // This assignment leaves IsPaid unchanged. It still holds the value set
                        // from APFEEPAIDSTATUS.
                        IsPaid = IsPaid && IsPaid;
                    }
                    else
                    {
                        returnValue += new Result(this,
                            2519980L,
                            ResultSeverity.Error,
                            "AppFeeKey is not set in AtCostFeeLineItemList::ProcessAccountActivity(). Account Activity may be out of sync with this line item type.");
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
                    "System exception occurred in AtCostFeeLineItemList::ProcessAccountActivity() creating " +
                    this.PrintText + " with key " + this.LineItemSetupKey,
                    ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Generate the AtCostFee Line Item details
        /// </summary>
        /// <param name="accountActivityRow">
        /// the account activity row to process
        /// </param>
        /// <returns>
        /// the result of generating the AtCostFee line item details
        /// </returns>
        protected Result GenerateAtCostFeeDetails(DataRow accountActivityRow)
        {
            Result returnValue = Result.Success;

            // The base details are filled in first. The fee fields are set only when that step
            // succeeds.
            returnValue += this.GenerateLineItemDetails(
                accountActivityRow,
                this);

            if (returnValue.IsSuccess)
            {
                this.Amount = Convert.ToDecimal(accountActivityRow["APFEEAMOUNT"]);
                // The quantity is cast to int before being stored in a double, so any fractional
                // part of the column is lost.
                this.Quantity = Converter.CastToInt(accountActivityRow["APPFEEQUANTITY"]);
                string paidStatus = Converter.CastToString(accountActivityRow["APFEEPAIDSTATUS"]);
                // Only the exact, case-sensitive string "P" marks the item paid. Any other status
                // leaves it unpaid.
                this.IsPaid = paidStatus.Equals("P");
                this.AtCostCharge = Converter.CastToInt(accountActivityRow["APPFEEKEY"]);
            }

            return returnValue;
        }
        #endregion
    }
}
