/*
 * Represents a settlement line item on a bill, built either from a settlement schedule object or
 * from a data row with matching columns. Both entry points fill the setup key, pay and print
 * orders, print text, amount and keys, and record the schedule key before running
 * ProcessSettlement. That step copies the schedule key onto settlement items already in the bill's
 * list and flags the bill as having credit when the amount is negative. It then adds this item to
 * the line item list or returns an error. SettlementScheduleKeys exposes the schedule keys
 * gathered along the way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Core;
using Welririx.Billing.BatchProcesses.BillGeneration.BudgetBilling;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;

namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems.Special
{
    /// <summary>
    /// Summary description for SettlementLineItem.
    /// </summary>
    public sealed class SettlementLineItem : BaseLineItem
    {
        /// <summary>
        /// Only grows: each BuildLineItemDetails call appends to it, and other settlement items
        /// append through UpdateSettlementScheduleKeyInList. Nothing removes entries or checks for
        /// duplicates.
        /// </summary>
        private IList<int> _settlementScheduleKeys;


        private int SettlementScheduleKey
        {
            get;
            set;
        }

        private long SettlementLineItemKey
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or Sets OneOffOption.
        /// </summary>
        public LineItemSetupOneOffOption OneOffOption
        {
            get;
            private set;
        }

        protected override bool CanPostSave
        {
            // Always true, unlike the one-off items, whose post-save depends on a charge key above
            // 1.
            get { return true; }
        }

        /// <summary>
        /// Returns the internal list itself typed as IEnumerable, so a caller holding it sees keys
        /// added by later settlements.
        /// </summary>
        public IEnumerable<int> SettlementScheduleKeys
        {
            get
            {
                return _settlementScheduleKeys;
            }
        }

        public SettlementLineItem(LineItemSetupTypeIndicator typeIndicator)
        {
            TypeIndicator = typeIndicator;
            // Fixed at construction, whether the factory made this item for a Settlement one-off
            // or for a settlement schedule type.
            OneOffOption = LineItemSetupOneOffOption.Settlement;
            IsPaid = false;
            _settlementScheduleKeys = new List<int>();
        }

        public Result Process(SettlementSchedule settlementSchedule, Bill bill)
        {
            var result = Result.Success;
            BuildLineItemDetails(settlementSchedule);
            result += ProcessSettlement(bill);

            return result;
        }

        public override Result ProcessAccountActivity(DataRow accountActivityRow, Bill bill)
        {
            var result = Result.Success;
            BuildLineItemDetails(accountActivityRow);
            result += ProcessSettlement(bill);

            return result;
        }

        /// <summary>
        /// Reports success without writing anything, so this method saves no account activity for
        /// settlement items.
        /// </summary>
        public override Result SaveAccountActivities()
        {
            return Result.Success;
        }

        private Result ProcessSettlement(Bill bill)
        {
            var result = Result.Success;

            try
            {
                UpdateSettlementScheduleKeyInList(bill);
                // Set before the key check below, so a negative amount marks the bill as having
                // credit even when processing ends with error 2519972.
                if (Amount < decimal.Zero)
                {
                    bill.HasCredit = true;
                }

                if (SettlementLineItemKey == 1)
                {
                    // Bill is assigned only on this branch; on the error branch the item keeps
                    // whatever bill it already had.
                    Bill = bill;
                    UpdateLineItemDetailsInList(SettlementLineItemKey.ToString(), this);
                }
                else
                {
                    result += new Result(this, 2519972, ResultSeverity.Error, string.Format("Error processing OneOffLineItem of type Settlement." +
                               "Trying to process already settled schedule."));
                }
            }
            catch (Exception sysException)
            {
                result += new Result(this, 2519971, ResultSeverity.Error, "System exception occurred in OneoffLineItem::Settlement::Process() creating " + PrintText + " with key " + LineItemSetupKey, sysException);
            }

            return result;
        }

        private void UpdateSettlementScheduleKeyInList(Bill bill)
        {
            // Matches only items whose TypeIndicator is Oneoff. That covers settlement items the
            // factory made for a Settlement one-off, but not those made for the SettlementSchedule
            // type.
            IEnumerable<BaseLineItem> lineItemList = from BaseLineItem lineItem in bill.LineItemList
                                                     where lineItem.TypeIndicator == LineItemSetupTypeIndicator.Oneoff

                                                     select lineItem;

            if (lineItemList != null && lineItemList.Count() > 0)
            {
                foreach (var baseLineItem in lineItemList)
                {
                    //Always update the settlementschedulekey on the settlement
                    var settlementItem = baseLineItem as SettlementLineItem;
                    // If this item is already in the bill's list, its own key list receives the
                    // same schedule key again on top of the one BuildLineItemDetails added.
                    if (settlementItem != null)
                        settlementItem._settlementScheduleKeys.Add(SettlementScheduleKey);
                }
            }
        }

        private void BuildLineItemDetails(SettlementSchedule settlementSchedule)
        {
            LineItemSetupKey = settlementSchedule.SettlementLineItemSetupInfo.SettlementLineItemSetupKey;
            PrincipalPayOrder = settlementSchedule.SettlementLineItemSetupInfo.PrincipalPayOrder;
            PenaltyPayOrder = settlementSchedule.SettlementLineItemSetupInfo.PenaltyPayOrder;
            PrintOrder = settlementSchedule.SettlementLineItemSetupInfo.PrintOrder;
            PrintText = settlementSchedule.SettlementLineItemSetupInfo.PrintText;
            CalculationOrder = settlementSchedule.SettlementLineItemSetupInfo.CalculationOrder;
            Amount = settlementSchedule.SettlementAmount;
            SettlementLineItemKey = settlementSchedule.SettlementLineItemKey;
            SettlementScheduleKey = settlementSchedule.SettlementScheduleKey;
            _settlementScheduleKeys.Add(SettlementScheduleKey);
        }

        private void BuildLineItemDetails(DataRow settlementInfo)
        {
            // Reads the same fields as the SettlementSchedule overload but by column name, so a
            // row missing any of these columns cannot be processed.
            LineItemSetupKey = Converter.CastToInt(settlementInfo["SETTLEMENTLINEITEMSETUPKEY"]);
            PrincipalPayOrder = Converter.CastToInt(settlementInfo["PRINCIPALPAYORDER"]);
            PenaltyPayOrder = Converter.CastToInt(settlementInfo["PENALTYPAYORDER"]);
            PrintOrder = Converter.CastToInt(settlementInfo["PRINTORDER"]);
            PrintText = Converter.CastToString(settlementInfo["PRINTTEXT"]);
            CalculationOrder = Converter.CastToInt(settlementInfo["CALCULATIONORDER"]);
            Amount = Converter.ConvertToDecimal(settlementInfo["SETTLEMENTAMOUNT"]);
            SettlementLineItemKey = Converter.CastToLong(settlementInfo["SETTLEMENTLINEITEMKEY"]);
            SettlementScheduleKey = Converter.CastToInt(settlementInfo["SETTLEMENTSCHEDULEKEY"]);
            _settlementScheduleKeys.Add(SettlementScheduleKey);
        }
    }
}
