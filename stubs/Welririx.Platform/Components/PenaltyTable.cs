// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing;
using Welririx.Core;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A penalty table (BILLING.PENALTYTABLE) with its details (BILLING.PENALTYTABLEDETAIL): each
    /// detail charges a flat CHARGEAMOUNT (CHARGETYPE 'F') or CHARGEAMOUNT percent of the line
    /// item amount (CHARGETYPE 'P'), again every FREQUENCYDAYS days, or once when that is 0.
    /// </summary>
    public class PenaltyTable : IPenaltyTable
    {
        private readonly List<DataRow> _details;

        public PenaltyTable(int penaltyTableKey, DataTable details)
        {
            PenaltyTableKey = penaltyTableKey;
            _details = details.Rows.Cast<DataRow>().ToList();
        }

        public int PenaltyTableKey { get; private set; }

        /// <summary>
        /// Adds a PenaltyDetail with one PenaltyCharge a table detail to the batch process's line
        /// item (its own classes, beside the line item's), dated at the line item's penalty date,
        /// then moves that date on by the shortest frequency, or marks the item fully penalized.
        /// </summary>
        public Result ProcessPenaltyTable(DateTime runDate, IAccount account, object lineItem)
        {
            try
            {
                Type lineItemType = lineItem.GetType();
                Type detailType = lineItemType.Assembly.GetType(lineItemType.Namespace + ".PenaltyDetail", true);
                Type chargeType = lineItemType.Assembly.GetType(lineItemType.Namespace + ".PenaltyCharge", true);
                dynamic item = lineItem;
                decimal amount = item.LineItemAmount;
                DateTime penaltyDate = item.PenaltyDate;
                DateTime lastPenaltyDate = item.LastPenaltyDate;
                int nextInDays = 0;

                foreach (var row in _details)
                {
                    int detailKey = Converter.CastToInt(row["PENALTYTABLEDETAILKEY"]);
                    string chargeType_ = Converter.CastToString(row["CHARGETYPE"]);
                    var frequencyType = (PenaltyInterest)(chargeType_.Length > 0 ? chargeType_[0] : 'F');
                    decimal chargeAmount = Converter.ConvertToDecimal(row["CHARGEAMOUNT"]);
                    int frequencyDays = Converter.CastToInt(row["FREQUENCYDAYS"]);

                    dynamic detail = Activator.CreateInstance(detailType, lineItem);
                    detail.DetailKey = detailKey;
                    dynamic charge = Activator.CreateInstance(chargeType, (object)detail);
                    charge.FrequencyType = frequencyType;
                    charge.FrequencyKey = detailKey;
                    charge.ChargeDate = penaltyDate;
                    charge.DelinquentDate = (DateTime)item.DelinquentDate;
                    charge.DailyNumberDays = Math.Max(0, (runDate.Date - lastPenaltyDate.Date).Days);
                    charge.LineItemAmount = amount;
                    charge.OriginalLineItemAmount = amount;
                    if (frequencyType == PenaltyInterest.PercentCharge)
                        charge.InterestAmount = Math.Round(amount * chargeAmount / 100m, 2, MidpointRounding.AwayFromZero);
                    else
                        charge.PenaltyAmount = chargeAmount;
                    detail.PenaltyCharges.Add(charge);
                    item.PenaltyDetails.Add(detail);

                    if (frequencyDays > 0 && (nextInDays == 0 || frequencyDays < nextInDays))
                        nextInDays = frequencyDays;
                }

                if (nextInDays > 0)
                    item.PenaltyDate = runDate.Date.AddDays(nextInDays);
                else
                    item.IsFullyPenalized = true;
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "Penalty table " + PenaltyTableKey + " not processed", e);
            }
        }
    }
}
