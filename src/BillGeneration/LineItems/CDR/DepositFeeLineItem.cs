namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems.CDR
{
    using System;
    using System.Data;

    using Welririx.Core;

    using Common;

    /// <summary>
    /// This class represents the individual DepositFee line items displayed on the DepositFee section of
    /// the Bill, as well as other areas where lineitems are displayed such as the work tray lineitem
    /// list for example, or any report displaying lineitems.
    /// </summary>
    public class DepositFeeLineItem : BaseLineItem
    {
        /// <summary>
        /// Gets or sets the quantity applied to the DepositFee amount.
        /// </summary>
        public double Quantity { get; set; }

        /// <summary>
        /// Gets or sets the DepositCharge (AppFeeKey) for this DepositFee LineItem
        /// </summary>
        public int DepositCharge { get; set; }

        /// <summary>
        /// Gets a value indicating whether the DepositCharge can be saved or not. If the DepositCharge is
        /// greater than 1, then the DepositCharge can be saved.
        /// </summary>
        protected override bool CanPostSave
        {
            // Post-save work runs only when DepositCharge, which is read from APPFEEKEY, is above
            // 1.
            get
            {
                return this.DepositCharge > 1;
            }
        }

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="typeIndicator">
        /// the lineitem type indicator
        /// </param>
        public DepositFeeLineItem(LineItemSetupTypeIndicator typeIndicator)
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

            // The key is read before the try block, so a missing APPFEEKEY column or a bad value
            // throws out of this method instead of being turned into an error Result.
            int depositFeeKey = Converter.CastToInt(accountActivityRow["APPFEEKEY"]);

            try
            {
                this.Bill = bill;
                returnValue += this.GenerateDepositFeeDetails(accountActivityRow);

                if (returnValue.IsSuccess)
                {
                    // A key of 1 or below is reported as an error. The details filled in by
                    // GenerateDepositFeeDetails stay on the item and are not rolled back.
                    if (depositFeeKey > 1)
                    {
                        UpdateLineItemDetailsInList(depositFeeKey.ToString(), this);
                        // This assignment leaves IsPaid unchanged. It still holds the value set
                        // from APFEEPAIDSTATUS.
                        IsPaid = IsPaid && IsPaid;
                    }
                    else
                    {
                        returnValue += new Result(this,
                            2519980L,
                            ResultSeverity.Error,
                            "AppFeeKey is not set in DepositFeeLineItemList::ProcessAccountActivity(). Account Activity may be out of sync with this line item type.");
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
                    "System exception occurred in DepositFeeLineItemList::ProcessAccountActivity() creating " +
                    this.PrintText + " with key " + this.LineItemSetupKey,
                    ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Generate the DepositFee Line Item details
        /// </summary>
        /// <param name="accountActivityRow">
        /// the account activity row to process
        /// </param>
        /// <returns>
        /// the result of generating the DepositFee line item details
        /// </returns>
        protected Result GenerateDepositFeeDetails(DataRow accountActivityRow)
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
                this.DepositCharge = Converter.CastToInt(accountActivityRow["APPFEEKEY"]);
            }

            return returnValue;
        }
        #endregion
    }
}
