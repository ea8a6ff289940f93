using System.Data;
using Welririx.Core;

namespace Welririx.Billing.BatchProcesses.BillGeneration.BudgetBilling
{
    /// <summary>
    /// <see cref="SettlementSchedule"/> line item setup information 
    /// </summary>
    public sealed class SettlementLineItemSetupInfo
    {
        /// <summary>
        /// Gets the settlement line item setup key.
        /// </summary>
        /// <value>
        /// The settlement line item setup key.
        /// </value>
        public int SettlementLineItemSetupKey { get; private set; }
        /// <summary>
        /// Gets the principal pay order.
        /// </summary>
        /// <value>
        /// The principal pay order.
        /// </value>
        public int PrincipalPayOrder { get; private set; }
        /// <summary>
        /// Gets the penalty pay order.
        /// </summary>
        /// <value>
        /// The penalty pay order.
        /// </value>
        public int PenaltyPayOrder { get; private set; }
        /// <summary>
        /// Gets the print order.
        /// </summary>
        /// <value>
        /// The print order.
        /// </value>
        public int PrintOrder { get; private set; }
        /// <summary>
        /// Gets the print text.
        /// </summary>
        /// <value>
        /// The print text.
        /// </value>
        public string PrintText { get; private set; }
        /// <summary>
        /// Gets the calculation order.
        /// </summary>
        /// <value>
        /// The calculation order.
        /// </value>
        public int CalculationOrder { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SettlementLineItemSetupInfo" /> class.
        /// </summary>
        /// <param name="lineItemSetupInfo">The line item setup information.</param>
        public SettlementLineItemSetupInfo(DataRow lineItemSetupInfo)
        {
            // Every field is read by column name, so the row must contain all six columns or the
            // indexer throws. The same row type also carries the schedule fields, because
            // SettlementSchedule passes its own row here.
            SettlementLineItemSetupKey = Converter.CastToInt(lineItemSetupInfo["SETTLEMENTLINEITEMSETUPKEY"]);
            PrincipalPayOrder = Converter.CastToInt(lineItemSetupInfo["PRINCIPALPAYORDER"]);
            PenaltyPayOrder = Converter.CastToInt(lineItemSetupInfo["PENALTYPAYORDER"]);
            PrintOrder = Converter.CastToInt(lineItemSetupInfo["PRINTORDER"]);
            // The ?? keeps PrintText from being null, so callers can use it without a null check.
            PrintText = Converter.CastToString(lineItemSetupInfo["PRINTTEXT"]) ?? string.Empty;
            CalculationOrder = Converter.CastToInt(lineItemSetupInfo["CALCULATIONORDER"]);
        }
    }
}
