/*
 * Builds a bill line item for a not-sufficient-funds charge from one account activity row,
 * following the same flow as the one-off item. ProcessAccountActivity attaches the bill and copies
 * the amount, quantity, paid flag and one-off charge key from the row. When that key is above 1,
 * it registers the item in the line item list under the key. The same key later gates CanPostSave
 * and is written into the line item rates by PostLineItemSave, so both depend on
 * ProcessAccountActivity having run first.
 */
using System;
using Welririx.Core;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;

namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems
{
    /// <summary>
    /// Summary description for NotSufficientFundsLineItem. Cloned from OneOffLineItem
    /// </summary>
    public class NotSufficientFundsLineItem : BaseLineItem
    {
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
            get;
            set;
        }

        protected override bool CanPostSave
        {
            // Uses the same test as the registration step in ProcessAccountActivity, so a key of 0
            // or 1 means no post-save rate update.
            get { return Oneoff > 1; }
        }

        public NotSufficientFundsLineItem(LineItemSetupTypeIndicator typeIndicator)
        {
            TypeIndicator = typeIndicator;
        }

        public override Result ProcessAccountActivity(System.Data.DataRow accountActivityRow, Bill bill)
        {
            var result = Result.Success;
            // Same column that GenerateNotSufficientFundsDetails copies into Oneoff; the local
            // copy is what decides registration below.
            int oneOffKey = Converter.CastToInt(accountActivityRow[AccountActivityTableColumns.ONEOFFCHARGEKEY]);

            try
            {
                Bill = bill;
                result += GenerateNotSufficientFundsDetails(accountActivityRow);

                if (result.IsSuccess)
                {
                    // Example: a key of 4512 registers this item under the string "4512", while a
                    // key of 0 or 1 leaves it unregistered and adds error 2519980 instead.
                    if (oneOffKey > 1)
                    {
                        UpdateLineItemDetailsInList(oneOffKey.ToString(), this);
                        IsPaid = IsPaid ? IsPaid : IsPaid;
                    }
                    else
                    {
                        result += new Result(2519980, "OneoffChargeKey is not set in NSFLineItemList::ProcessAccountActivity(). Account Activity may be out of sync with this line item type.") { Source = this };
                    }
                }
            }
            catch (Exception sysException)
            {
                // An exception thrown inside the try block is folded into error 2519999 and
                // returned with any earlier results rather than propagating.
                result += new Result(2519999, "System exception occurred in NSFLineItemList::ProcessAccountActivity() creating " + PrintText + " with key " + LineItemSetupKey, sysException) { Source = this };
            }

            return result;
        }
        
        /// <summary>
        /// Runs the base save first and writes the key only when that save succeeds. The rate rows
        /// are found by their ONEOFFCHARGEKEY, as in OneoffLineItem.
        /// </summary>
        protected override Result PostLineItemSave()
        {
            var result = Result.Success;

            result += base.PostLineItemSave();

            if (result.IsSuccess)
            {
                result += UpdateLineItemKeyInLineItemRate("ONEOFFCHARGEKEY", Oneoff);
            }

            return result;
        }

        protected Result GenerateNotSufficientFundsDetails(System.Data.DataRow accountActivityRow)
        {
            Result result = Result.Success;

            result += GenerateLineItemDetails(accountActivityRow, this);

            if (result.IsSuccess)
            {
                // Runs only after the base details succeed. Unlike OneoffLineItem, the amount is
                // taken with its sign as stored, with no setup lookup, and no print text is read
                // from the row.
                Amount = Convert.ToDecimal(accountActivityRow["OneoffAmount"]);
                Quantity = Converter.CastToInt(accountActivityRow["OneoffQuantity"]);
                IsPaid = Converter.StringToBoolean(Converter.CastToString(accountActivityRow["OneoffIsPaid"]));
                Oneoff = Converter.CastToInt(accountActivityRow["ONEOFFCHARGEKEY"]);
            }

            return result;
        }


    }
}
