using System;
using System.Data;

using Welririx.Core;
using Welririx.Core.Business;

using Welririx.Billing.BatchProcesses.BillGeneration.Common;

namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems
{
    /// <summary>
    /// This class represents the individual Penalty line items displayed on the Penalty section of
    /// the Bill, as well as other areas where lineitems are displayed such as the work tray lineitem
    /// list for example, or any report displaying lineitems.
    /// </summary>
    public class PenaltyLineItem : BaseLineItem
    {
        /// <summary>
        /// Gets or sets the Penalty
        /// </summary>
        public int Penalty { get; set; }

        /// <summary>
        /// Gets a value indicating whether the Penalty can be saved or not. If the Penalty is
        /// greater than 1, then the Penalty can be saved.
        /// </summary>
        protected override bool CanPostSave
        {
            get
            {
                // Post-save work runs only when Penalty, the PENALTYKEY value, is above 1.
                return this.Penalty > 1;
            }
        }

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="typeIndicator">
        /// the lineitem type indicator
        /// </param>
        public PenaltyLineItem(LineItemSetupTypeIndicator typeIndicator)
        {
            TypeIndicator = typeIndicator;
            IsPaid = false;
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

            // The key is read before the try block, so a bad or missing PENALTYKEY column throws
            // out of this method instead of being turned into an error Result.
            int penaltyKey = Converter.CastToInt(accountActivityRow["PENALTYKEY"]);

            try
            {
                this.Bill = bill;
                returnValue += this.GeneratePenaltyDetails(accountActivityRow);

                if (returnValue.IsSuccess)
                {
                    // A key of 1 or below is reported as an error. Otherwise the item is listed
                    // and always marked paid, which overrides the false set in the constructor.
                    if (penaltyKey > 1)
                    {
                        UpdateLineItemDetailsInList(penaltyKey.ToString(), this);
                        IsPaid = true;
                    }
                    else
                    {
                        returnValue += new Result(this,
                            2519980L,
                            ResultSeverity.Error,
                            "PenaltyKey is not set in PenaltyLineItem::ProcessAccountActivity(). Account Activity may be out of sync with this line item type.");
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
                    "System exception occurred in PenaltyLineItem::ProcessAccountActivity() creating " +
                    this.PrintText + " with key " + this.LineItemSetupKey,
                    ex);
            }

            return returnValue;
        }

        /// <summary>
        /// Generate the Penalty Line Item details
        /// </summary>
        /// <param name="accountActivityRow">
        /// the account activity row to process
        /// </param>
        /// <returns>
        /// the result of generating the penalty line item details
        /// </returns>
        protected Result GeneratePenaltyDetails(DataRow accountActivityRow)
        {
            Result returnValue = Result.Success;

            returnValue += this.GenerateLineItemDetails(
                accountActivityRow,
                this);

            if (returnValue.IsSuccess)
            {
                decimal penaltyAmount = NullDefault.DecimalDefault;
                // The amount comes from the bill type lookup for this penalty on the bill's
                // account, so Bill.Account must already be set. If the lookup fails, Amount and
                // Penalty stay unset.
                returnValue += this.Bill.BillType.GetPenaltyAppliedAmount(
                    Converter.CastToInt(accountActivityRow["PENALTYKEY"]),
                    this.Bill.Account.AccountKey,
                    ref penaltyAmount,
                    this.Bill.AccessUser);

                if (returnValue.IsSuccess)
                {
                    this.Amount = penaltyAmount;
                    this.Penalty = Converter.CastToInt(accountActivityRow["PENALTYKEY"]);
                }
            }
            return returnValue;
        }
        #endregion
    }
}
