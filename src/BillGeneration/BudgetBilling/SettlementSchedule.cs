using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BatchProcesses.BillGeneration.LineItems;
using Welririx.Core;
using Welririx.Billing.BatchProcesses.BillGeneration.LineItems.Special;

namespace Welririx.Billing.BatchProcesses.BillGeneration.BudgetBilling
{
    /// <summary>
    /// A planned settlement activity that occurs for a bill
    /// </summary>
    public sealed class SettlementSchedule
    {
        /// <summary>
        /// Gets the settlement schedule key.
        /// </summary>
        /// <value>
        /// The settlement schedule key.
        /// </value>
        public int SettlementScheduleKey { get; private set; }
        /// <summary>
        /// Gets the settlement key.
        /// </summary>
        /// <value>
        /// The settlement key.
        /// </value>
        public int SettlementKey { get; private set; }
        /// <summary>
        /// Gets the settlement amount.
        /// </summary>
        /// <value>
        /// The settlement amount.
        /// </value>
        public decimal SettlementAmount { get; private set; }
        /// <summary>
        /// Gets the settlement scheduled date.
        /// </summary>
        /// <value>
        /// The settlement scheduled date.
        /// </value>
        public DateTime SettlementScheduledDate { get; private set; }
        /// <summary>
        /// Gets the settlement line item key.
        /// </summary>
        /// <value>
        /// The settlement line item key.
        /// </value>
        public long SettlementLineItemKey { get; private set; }
        /// <summary>
        /// Gets a value indicating whether this instance has future settlement schedule.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has future settlement schedule; otherwise, <c>false</c>.
        /// </value>
        public bool HasFutureSettlementSchedule { get; private set; }
        /// <summary>
        /// Gets the settlement line item setup information.
        /// </summary>
        /// <value>
        /// The settlement line item setup information.
        /// </value>
        public SettlementLineItemSetupInfo SettlementLineItemSetupInfo { get; private set; }

        /// <summary>
        /// The row must hold both the schedule columns and the line item setup columns read by
        /// SettlementLineItemSetupInfo.
        /// </summary>
        public SettlementSchedule(DataRow settlementScheduleRow)
        {
            SettlementScheduleKey = Converter.CastToInt(settlementScheduleRow["SETTLEMENTSCHEDULEKEY"]);
            SettlementKey = Converter.CastToInt(settlementScheduleRow["SETTLEMENTKEY"]);
            SettlementLineItemKey = Converter.CastToLong(settlementScheduleRow["SETTLEMENTLINEITEMKEY"]);
            SettlementAmount = Converter.ConvertToDecimal(settlementScheduleRow["SETTLEMENTAMOUNT"]);
            // Convert.ToDateTime throws on a null scheduled date, unlike the Converter casts used
            // for the other fields.
            SettlementScheduledDate = Convert.ToDateTime(settlementScheduleRow["SETTLEMENTSCHEDULEDDATE"]);
            // Only the count from the row is checked; any positive count marks the schedule as
            // having a later schedule.
            HasFutureSettlementSchedule = Converter.CastToInt(settlementScheduleRow["FUTURESETTLEMENTSCHEDULECOUNT"]) > 0;
            SettlementLineItemSetupInfo = new SettlementLineItemSetupInfo(settlementScheduleRow);
        }

        /// <summary>
        /// Processes the specified <see cref="Bill"/>.
        /// </summary>
        /// <param name="bill">The bill.</param>
        /// <returns></returns>
        public Result Process(Bill bill)
        {
            Result result = Result.Success;
            // A schedule whose key already appears on a settlement line item of this bill is
            // skipped, so repeated processing adds it to a bill at most once.
            if (!IsAlreadyProcessed(bill))
            {
                // The as cast gives null if the factory returns another line item type, and the
                // next line would then throw.
                SettlementLineItem lineItem = LineItemFactory.GenerateLineItem(LineItemSetupTypeIndicator.SettlementSchedule, LineItemSetupOneOffOption.IncludeIfNotProcessed, bill.BillType.ClonedBillRun.RunType) as SettlementLineItem;
                result += lineItem.Process(this, bill);
            }
            return result;
        }

        /// <summary>
        /// Sees if the schedule has already been processed
        /// </summary>
        /// <param name="bill">The bill.</param>
        /// <returns></returns>
        private bool IsAlreadyProcessed(Bill bill)
        {
            //assume
            bool isProcessed = false;

            // Only line items typed as settlement schedules are searched; other line items never
            // count as an earlier processing.
            IEnumerable<BaseLineItem> existingSettlements = bill.LineItemList.Cast<BaseLineItem>().Where(lineItem => lineItem.TypeIndicator == LineItemSetupTypeIndicator.SettlementSchedule);
            if (existingSettlements != null && existingSettlements.Count() > 0)
            {
                foreach (BaseLineItem existingSettlement in existingSettlements)
                {
                    SettlementLineItem settlementLineItem = existingSettlement as SettlementLineItem;
                    // The loop stops at the first settlement line item that already lists this
                    // schedule key.
                    if (settlementLineItem != null) isProcessed = settlementLineItem.SettlementScheduleKeys.Contains(SettlementScheduleKey);
                    if (isProcessed) break;
                }
            }
            return isProcessed;
        }
    }
}
