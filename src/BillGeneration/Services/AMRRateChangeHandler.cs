/*
 * Adjusts metered, reading-based rate table details when a rate changes inside the billing period
 * and the account's meter readings line up with each change date. SetRateTableDetails first
 * gathers the current branch detail and its same-node siblings on the same branch path, then
 * decides whether this split qualifies. For each qualifying detail, BeforeChargeCalculation saves
 * its proration flags and minimum and maximum charges, prorates those limits, and replaces its
 * range-based units with consumption summed from the readings in that detail's date window.
 * AfterChargeCalculation writes the saved values back. The saved values sit in single fields, so
 * each Before call needs its matching After call before another detail's Before call, or the
 * earlier values are lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Text;

using Welririx.Core;
using Welririx.Resources.RateTable;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Services
{
    public class AMRRateChangeHandler : IRateChangeHandler
    {
        private AccountService _accountService;
        /// <summary>
        /// Materialized once by ToList in the constructor, so readings added to the account's
        /// collection afterwards are not seen.
        /// </summary>
        private List<DataRow> _meterReadings;
        /// <summary>
        /// Gates both BeforeChargeCalculation and AfterChargeCalculation, and stays false until
        /// SetRateTableDetails has run.
        /// </summary>
        private bool _qualifiesForAMR;

        /// <summary>
        /// Holds the current branch detail first, followed by its matching siblings.
        /// </summary>
        private IEnumerable<IRateTableDetail> _effectiveRateDetails;

        /// <summary>
        /// These four fields are overwritten by every qualifying BeforeChargeCalculation call and
        /// read back by the next AfterChargeCalculation call.
        /// </summary>
        private bool originalIsProrateStepsOnRateChange = false;
        private bool originalIsRateChangeProrationDisabled = false;
        private decimal originalMinimumCharge = 0.00M;
        private decimal originalMaximumCharge = 0.00M;

        private IProcessBase Process { get { return BillGenerationContext.RateTableData; } }

        public AMRRateChangeHandler(AccountService accountService)
        {
            _accountService = accountService;
            _meterReadings = accountService.ServiceMeterReading.UnbilledMeterReadings.ToList();
        }

        public void SetRateTableDetails(IEnumerable<IRateTableDetail> currentBranchDetails, IEnumerable<IRateTableDetail> allEffectiveDetails)
        {
            // Only the first current branch detail seeds the split set.
            InitializeRateSplits(currentBranchDetails.FirstOrDefault(), allEffectiveDetails);
            
            _qualifiesForAMR = false;
            // A single detail means no rate change inside the period, so the qualification checks
            // are skipped and the flag stays false.
            if (_effectiveRateDetails.Count() > 1)
            {
                _qualifiesForAMR = QualifiesForAMR();
            }
        }

        private void InitializeRateSplits(IRateTableDetail first, IEnumerable<IRateTableDetail> allEffectiveDetails)
        {
            List<IRateTableDetail> result = new List<IRateTableDetail>();
            result.Add(first);
            // Siblings share the setup key, node name, source and rate type, but have a different
            // detail key.
            var subordinates = allEffectiveDetails.Where(rtd => rtd.RateTableSetup.RateTableSetupKey == first.RateTableSetup.RateTableSetupKey
                    && rtd.NodeName == first.NodeName
                    && rtd.NodeSource == first.NodeSource
                    && rtd.RateType == first.RateType
                    && rtd.RateTableDetailKey != first.RateTableDetailKey);
            string path = GetBranchPath(first, allEffectiveDetails);
            foreach (var rtd in subordinates)
            {
                // Comparing branch paths keeps only siblings under the same chain of parent nodes.
                if (path == GetBranchPath(rtd, allEffectiveDetails))
                {
                    result.Add(rtd);
                }
            }
            _effectiveRateDetails = result;
        }

        /// <summary>
        /// Builds "name|source" for the detail, then appends each ancestor found through
        /// Branch.RateTableDetailKey, stopping at key 1, which is not appended; e.g. detail A whose
        /// parent B has Branch key 1 gives "A|srcA|B|srcB".
        /// </summary>
        private static string GetBranchPath(IRateTableDetail detail, IEnumerable<IRateTableDetail> allEffectiveDetails)
        {
            StringBuilder sb;
            IRateTableDetail current = detail;
            sb = new StringBuilder(current.NodeName + "|" + current.NodeSource);
            while (current.Branch.RateTableDetailKey != 1)
            {
                current = allEffectiveDetails.FirstOrDefault(rtd => rtd.RateTableDetailKey == current.Branch.RateTableDetailKey);
                sb.Append("|" + current.NodeName + "|" + current.NodeSource);
            }
            return sb.ToString();
        }

        public Result BeforeChargeCalculation(IRateTableDetail currentDetail)
        {
            Result result = Result.Success;

            // Only METERED_RG and METERED_RG_ACTUAL details are changed.
            if (_qualifiesForAMR && IsReadingBasedDetail(currentDetail))
            {
                // set prorate
                originalIsRateChangeProrationDisabled = currentDetail.IsRateChangeProrationDisabled;
                // The originals must be captured before SetRateChangeProrationProperties
                // overwrites them.
                originalIsProrateStepsOnRateChange = currentDetail.IsProrateStepsOnRateChange;
                originalMinimumCharge = currentDetail.MinimumCharge;
                originalMaximumCharge = currentDetail.MaximumCharge;

                SetRateChangeProrationProperties(currentDetail);

                // Replaces the detail's units with this detail's share of the metered consumption.
                currentDetail.RangeBasedUnits = CalculateRateConsumption(currentDetail);
            }

            return result;
        }

        public Result AfterChargeCalculation(IRateTableDetail currentDetail)
        {
            Result result = Result.Success;

            // Uses the same condition as BeforeChargeCalculation, so values are restored only for
            // details whose values were saved.
            if (_qualifiesForAMR && IsReadingBasedDetail(currentDetail))
            {
                // clear proration properties
                currentDetail.IsRateChangeProrationDisabled = originalIsRateChangeProrationDisabled;
                currentDetail.MinimumCharge = originalMinimumCharge;
                currentDetail.MaximumCharge = originalMaximumCharge;
                // Restored to the value saved before the charge calculation.
                currentDetail.IsProrateStepsOnRateChange = originalIsProrateStepsOnRateChange;
            }
            return result;
        }

        private bool QualifiesForAMR()
        {
            // HasMissingCompoundReading always returns false, so qualification rests on having a
            // reading-based detail and a reading on every split date.
            return HasReadingBasedDetail() && HasValidAMRReadings() && !HasMissingCompoundReading();
        }

        private bool HasMissingCompoundReading()
        {
            return false;
        }

        private bool HasValidAMRReadings()
        {
            // Only reading-based details effective after the period begin are split dates; one
            // effective on or before the begin date does not split the period.
            var splitDates = _effectiveRateDetails.Where(x => x.EffectiveDate > Process.EffectivePeriodBegin && IsReadingBasedDetail(x))
                .Select(x => x.EffectiveDate)
                .ToList();

            if (splitDates.Count == 0)
            {
                return false;
            }

            foreach (DateTime splitDate in splitDates)
            {
                // Groups readings by COMPKEY, and a group fails when none of its readings is dated
                // the day before the split; e.g. a split on the 15th needs every COMPKEY to have a
                // reading dated the 14th. With no readings there are no groups, so the check
                // passes.
                var result = _meterReadings
                            .GroupBy(x => Converter.CastToInt(x["COMPKEY"]))
                            .Where(g => g.Where(r => Convert.ToDateTime(r["READDTTM"]).Date == splitDate.Date.AddDays(-1)).Count() == 0);
                if (result.Count() > 0)
                {
                    return false;
                }    
            }

            return true;
        }

        private bool HasReadingBasedDetail()
        {
            return _effectiveRateDetails.ToList().Exists(x => IsReadingBasedDetail(x));
        }

        private bool IsReadingBasedDetail(IRateTableDetail currentDetail)
        {
            return currentDetail.RateType == RateTableRateType.METERED_RG
                || currentDetail.RateType == RateTableRateType.METERED_RG_ACTUAL;
        }

        private double CalculateRateConsumption(IRateTableDetail currentDetail)
        {
            // Sums signed, weighted consumption over the detail's window and then scales by the
            // account percentage; e.g. readings of 1200 and 300 with percentage 0 (treated as 100)
            // give 1500, and an account percentage of 50 gives 750.
            double usage = GetAssociatedReadings(currentDetail).Sum(x => GetConsumptionFromReading(x));
            
            return usage * _accountService.ConsumptionPercentage / 100.0;
        }

        private double GetConsumptionFromReading(DataRow meterReading)
        {
            // A row whose move-in key equals its reading key contributes nothing.
            if (Converter.CastToInt(meterReading["MOVEINREADINGKEY"]) == Converter.CastToInt(meterReading["READINGKEY"])) // don't count the move-in reading
            {
                return 0.0;
            }

            bool subtractive = Converter.StringToBoolean(meterReading["SUBTRACTIVE"].ToString());
            double consumption = Converter.CastToDouble(meterReading["BLUSAGECUBICFT"]);
            double percent = Converter.CastToDouble(meterReading["CONSUMPTIONPERCENTAGE"]);
            
            // A zero percentage is treated as the full 100.
            if( percent == 0)
                percent = 100;
            
            // Subtractive readings are negated; e.g. 400 at 25% subtractive gives -100.
            return (subtractive ? -1.0 * consumption : consumption) * (percent / 100.0);
        }

        private IEnumerable<DataRow> GetAssociatedReadings(IRateTableDetail currentDetail)
        {
            IRateTableDetail nextDetail = GetNextClonedDetail(currentDetail);
            // The window runs from this detail's effective date to the day before the next
            // matching detail's date, or to the process period end for the last one; e.g. details
            // effective on the 1st and 15th cover the 1st–14th and the 15th–end.
            return GetReadingsByTimeframe(currentDetail.EffectiveDate, nextDetail != null ? nextDetail.EffectiveDate.AddDays(-1) : Process.EffectivePeriodEnd);
        }

        private IRateTableDetail GetNextClonedDetail(IRateTableDetail currentDetail)
        {
            var clones = _effectiveRateDetails.OrderBy(x => x.EffectiveDate);
            // Takes the earliest later-dated detail with the same node name, source and rate type.
            return clones.Where(x => x.NodeName == currentDetail.NodeName && x.NodeSource == currentDetail.NodeSource && x.RateType == currentDetail.RateType && x.EffectiveDate > currentDetail.EffectiveDate).FirstOrDefault();
        }

        private IEnumerable<DataRow> GetReadingsByTimeframe(DateTime effective, DateTime effectiveTo)
        {
            // Only the date parts are compared, so the time of day on READDTTM is ignored.
            return _meterReadings.Where(r => DateUtils.IsDateBetween(Convert.ToDateTime(r["READDTTM"]).Date, effective.Date, effectiveTo.Date));
        }

        private void SetRateChangeProrationProperties(IRateTableDetail currentDetail)
        {
            // Both limits are prorated for the rate period before the flags are set.
            currentDetail.MinimumCharge = (decimal)ProrateForRatePeriod(currentDetail, (double)currentDetail.MinimumCharge);
            currentDetail.MaximumCharge = (decimal)ProrateForRatePeriod(currentDetail, (double)currentDetail.MaximumCharge);
            currentDetail.IsRateChangeProrationDisabled = true;
            currentDetail.IsProrateStepsOnRateChange = true;
        }

        private double ProrateForRatePeriod(IRateTableDetail currentDetail, double proratedValue)
        {
            double dummy = 0;
            // The first ref argument is a scratch zero whose result is discarded, and the value
            // passes through both prorations in turn.
            currentDetail.ProrateRateChange(ref dummy, ref proratedValue);
            currentDetail.ProrateSingleChargeAmount(ref dummy, ref proratedValue);
            return proratedValue;
        }

        /// <summary>
        /// This handler leaves both the tables and the branch details unchanged.
        /// </summary>
        public void FilterRateTables(ref IEnumerable<IRateTableSetup> effectiveTables)
        {
        }

        public void FilterBranchDetails(ref IEnumerable<IRateTableDetail> branchDetails)
        {
        }
    }
}
