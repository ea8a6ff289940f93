namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems
{
    using System;
    using System.Data;

    using Welririx.Core;

    using Common;

    /// <summary>
    /// This class represents the individual DepositCharge line items displayed on the DepositCharge section of
    /// the Bill, as well as other areas where lineitems are displayed such as the work tray lineitem
    /// list for example, or any report displaying lineitems.
    /// </summary>
    public class DepositChargeLineItem : BaseLineItem
    {
        /// <summary>
        /// Gets or sets the quantity applied to the DepositChargeAmount.
        /// </summary>
        public double Quantity { get; set; }

        /// <summary>
        /// Gets or sets the DepositCharge for this DepositCharge LineItem
        /// </summary>
        public int DepositCharge { get; set; }

        /// <summary>
        /// Gets a value indicating whether the DepositCharge can be saved or not. If the DepositCharge is
        /// greater than 1, then the DepositCharge can be saved.
        /// </summary>
        protected override bool CanPostSave
        {
            // Post-save work, including the rate key update in PostLineItemSave, runs only when
            // DepositCharge is above 1.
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
        public DepositChargeLineItem(LineItemSetupTypeIndicator typeIndicator)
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

            // The key is read before the try block, so a missing DEPOSITCHARGEKEY column or a bad
            // value throws out of this method instead of being turned into an error Result.
            int depositChargeKey = Converter.CastToInt(accountActivityRow["DEPOSITCHARGEKEY"]);

            try
            {
                this.Bill = bill;
                returnValue += this.GenerateDepositChargeDetails(accountActivityRow);

                if (returnValue.IsSuccess)
                {
                    // A key of 1 or below is reported as an error, with the bad key added to the
                    // message. The details already set stay on the item.
                    if (depositChargeKey > 1)
                    {
                        UpdateLineItemDetailsInList(depositChargeKey.ToString(), this);
                        // This assignment leaves IsPaid unchanged. It still holds the value parsed
                        // from DEPOSITCHARGEISPAID.
                        IsPaid = IsPaid && IsPaid;
                    }
                    else
                    {
                        returnValue += new Result(this,
                            2519980L,
                            ResultSeverity.Error,
                            "DepositChargeKey is not set in DepositChargeLineItemList::ProcessAccountActivity(). Account Activity may be out of sync with this line item type. Key: " +
                            depositChargeKey);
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
                    "System exception occurred in DepositChargeLineItemList::ProcessAccountActivity() creating " +
                    this.PrintText + " with key " + this.LineItemSetupKey,
                    ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Post the lineitem save
        /// </summary>
        /// <returns>
        /// the result of running this method
        /// </returns>
        protected override Result PostLineItemSave()
        {
            Result returnValue = Result.Success;

            // The base save step runs first. The rate row is updated with this charge's key only
            // when that step succeeds, so a failed base save leaves the rate row untouched.
            returnValue += base.PostLineItemSave();

            if (returnValue.IsSuccess)
            {
                returnValue += this.UpdateLineItemKeyInLineItemRate(
                    "DEPOSITCHARGEKEY",
                    this.DepositCharge);
            }

            return returnValue;
        }

        /// <summary>
        /// Generate the deposit charge Line Item details
        /// </summary>
        /// <param name="accountActivityRow">
        /// the account activity row to process
        /// </param>
        /// <returns>
        /// the result of generating the deposit charge line item details
        /// </returns>
        protected Result GenerateDepositChargeDetails(DataRow accountActivityRow)
        {
            Result returnValue = Result.Success;

            // The base details are filled in first. The charge fields are set only when that step
            // succeeds.
            returnValue += this.GenerateLineItemDetails(
                accountActivityRow,
                this);

            if (returnValue.IsSuccess)
            {
                this.Amount = Convert.ToDecimal(accountActivityRow["DEPOSITCHARGEAMOUNT"]);
                // The quantity is cast to int before being stored in a double, so any fractional
                // part of the column is lost.
                this.Quantity = Converter.CastToInt(accountActivityRow["DEPOSITCHARGEQUANTITY"]);
                this.IsPaid = Converter.StringToBoolean(Converter.CastToString(accountActivityRow["DEPOSITCHARGEISPAID"]));
                this.DepositCharge = Converter.CastToInt(accountActivityRow["DEPOSITCHARGEKEY"]);
            }

            return returnValue;
        }

        #endregion
    }
}
