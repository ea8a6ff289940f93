/*
 * Turns one account activity row into a one-off charge line item on a bill. ProcessAccountActivity
 * attaches the bill, then GenerateOneoffDetails fills the common details, print text, amount,
 * quantity, paid flag and one-off charge key. The sign of the amount depends on the line item
 * setup found for this item on the bill's type. When the key is above 1, the item is registered in
 * the line item list under that key, and the same key later lets PostLineItemSave write it into
 * the line item rates.
 */
using System;
using System.Data;
using Welririx.Core;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;

namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems
{
    /// <summary>
    /// Summary description for OneoffLineItem.
    /// </summary>
    public class OneoffLineItem : BaseLineItem
    {
        private int _oneoffKey;

        ///<summary>
        /// Gets or Sets Quantity
        ///</summary>
        public double Quantity
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or Sets Oneoff.
        /// </summary>
        public int Oneoff
        {
            get { return _oneoffKey; }
            set { _oneoffKey = value; }
        }

        protected override bool CanPostSave
        {
            // Post-save runs only for keys above 1, the same test ProcessAccountActivity applies
            // before registering the item, so an unregistered item never has its rates updated.
            get { return Oneoff > 1; }
        }


        public OneoffLineItem(LineItemSetupTypeIndicator typeIndicator)
        {
            TypeIndicator = typeIndicator;
            IsPaid = false;
        }

        public override Result ProcessAccountActivity(DataRow accountActivityRow, Bill bill)
        {
            var result = Result.Success;
            int oneOffKey = Converter.CastToInt(accountActivityRow[AccountActivityTableColumns.ONEOFFCHARGEKEY]);

            try
            {
                // Must come before GenerateOneoffDetails, which reads Bill.BillType and
                // Bill.AccessUser for the setup lookup and would fail without a bill attached.
                Bill = bill;
                result += GenerateOneoffDetails(accountActivityRow);

                if (result.IsSuccess)
                {
                    if (oneOffKey > 1)
                    {
                        UpdateLineItemDetailsInList(oneOffKey.ToString(), this);
                        IsPaid = IsPaid ? IsPaid : IsPaid;
                    }
                    else
                    {
                        result += new Result(2519980, "OneoffChargeKey is not set in OneoffLineItem::ProcessAccountActivity(). Account Activity may be out of sync with this line item type.") { Source = this };
                    }
                }
            }
            catch (Exception sysException)
            {
                result += new Result(2519999, "System exception occurred in OneoffLineItem::ProcessAccountActivity() creating " + PrintText + " with key " + LineItemSetupKey, sysException) { Source = this };
            }

            return result;
        }

        protected override Result PostLineItemSave()
        {
            var result = Result.Success;

            result += base.PostLineItemSave();

            if (result.IsSuccess)
            {
                // Runs only after the base save succeeds; if the base save fails, its failure is
                // returned and this method leaves the rates alone.
                result += UpdateLineItemKeyInLineItemRate("ONEOFFCHARGEKEY", _oneoffKey);
            }

            return result;
        }

        protected Result GenerateOneoffDetails(DataRow accountActivityRow)
        {
            Result result = Result.Success;

            result += GenerateLineItemDetails(accountActivityRow, this);

            if (result.IsSuccess)
            {
                PrintText = Converter.CastToString(accountActivityRow["ONEOFFPRINTTEXT"]);

                ILineItemSetup setup;

                // If the lookup fails, this method leaves the amount, quantity, paid flag and key
                // unset and returns the failure, so ProcessAccountActivity neither registers the
                // item nor adds error 2519980.
                result += Bill.BillType.LoadedLineItemSetups.TryGetValue(LineItemSetupKey, Bill.AccessUser, out setup);

                if (result.IsSuccess)
                {
                    //check that the line item is an accountstatus and also a reversal of an overpayment
                    if (((ILineItemSetupBase)setup).TypeIndicator == LineItemSetupTypeIndicator.Oneoff &&
                        ((ILineItemSetupBase)setup).OneOffTypeIndicator == LineItemSetupOneOffOption.AccountStatus &&
                        Convert.ToDecimal(accountActivityRow["OneoffAmount"]) > 0)
                    {
                        // Example: with a one-off setup whose option is AccountStatus, an amount
                        // of 40.00 becomes -40.00 while -40.00 stays -40.00; any other setup keeps
                        // 40.00.
                        Amount = 0 - Convert.ToDecimal(accountActivityRow["OneoffAmount"]);
                    }
                    else
                    {
                        Amount = Convert.ToDecimal(accountActivityRow["OneoffAmount"]);
                    }

                    // Passes through CastToInt, so the double property only ever holds a whole
                    // number.
                    Quantity = Converter.CastToInt(accountActivityRow["OneoffQuantity"]);
                    IsPaid = Converter.StringToBoolean(Converter.CastToString(accountActivityRow["OneoffIsPaid"]));
                    Oneoff = Converter.CastToInt(accountActivityRow["ONEOFFCHARGEKEY"]);
                }
            }

            return result;
        }

    }
}
