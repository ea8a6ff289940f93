/*
 * Handles a rate change by keeping a single rate: when more than one rate table, or more than one
 * detail under the same key, is effective in the period, only one is kept, chosen by the
 * RateChangeAlgorithm given at construction. FilterRateTables and FilterBranchDetails do the
 * narrowing using the process's rate usage comparison days, and either one records that a split
 * was seen. BeforeChargeCalculation then sets the detail's rate change days to its charge days and
 * disables rate change proration, saving the flags that AfterChargeCalculation restores.
 * _hasRateSplit is never cleared, so once a split is seen, every later detail passed to the same
 * instance is adjusted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Welririx.Core;
using Welririx.Resources.RateTable;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Services
{
    public class OneRateRateChangeHandler : IRateChangeHandler
    {
        private AccountService _accountService;

        /// <summary>
        /// Decides whether the filters compare effective dates against the period end or the period
        /// start.
        /// </summary>
        private RateChangeAlgorithm _changeType;

        private bool _originalIsProrateStepsOnRateChange = false;
        private bool _originalIsDisableRateChangeProration = false;
        private DateTime _ratePeriodStart;
        private DateTime _ratePeriodEnd;
        private bool _hasRateSplit;

        private IProcessBase Process { get { return BillGenerationContext.RateTableData; } }

        public OneRateRateChangeHandler(AccountService accountService, RateChangeAlgorithm changeType)
        {
            _accountService = accountService;

            _changeType = changeType;
        }

        public void FilterRateTables(ref IEnumerable<IRateTableSetup> effectiveTables)
        {
            // A single table leaves nothing to choose and sets no split.
            if (effectiveTables.Count() > 1)
            {
                _hasRateSplit = true;
                DateTime ratePeriodStart, ratePeriodEnd;
                Process.GetRateUsageComparisonDays(out ratePeriodStart, out ratePeriodEnd);

                // The result is copied into a new List, so the caller gets at most one table, and
                // none when no effective date qualifies.
                if (_changeType == RateChangeAlgorithm.MostRecentRate)
                {
                    // Take the last rate effective within the rate period
                    effectiveTables = new List<IRateTableSetup>(effectiveTables.Where(x => x.EffectiveDate <= ratePeriodEnd).Take(1));
                }
                else
                {
                    // Take the first rate effective within the rate period
                    effectiveTables = new List<IRateTableSetup>(effectiveTables.Where(x => x.EffectiveDate <= ratePeriodStart).Take(1));
               }
            }
        }

        public void FilterBranchDetails(ref IEnumerable<IRateTableDetail> branchDetails)
        {
            // Non-recurring details group by node name alone, while recurring ones add their
            // detail key, so each recurring detail forms its own group; e.g. two non-recurring
            // "Water" details share "Water", but recurring keys 7 and 8 give "Water7" and
            // "Water8".
            var groupedBranchDetailsByKey = branchDetails.GroupBy(x => x.NodeName + (!x.IsRecurring ? string.Empty : x.RateTableDetailKey.ToString()));

            if (groupedBranchDetailsByKey.Any(g => g.Count() > 1)) // if there is more than one item in one of the groups...
            {
                _hasRateSplit = true;
                DateTime ratePeriodStart, ratePeriodEnd;
                Process.GetRateUsageComparisonDays(out ratePeriodStart, out ratePeriodEnd);

                // Once any group has a split, every group is filtered, single-item ones included,
                // and a group with no detail dated early enough contributes nothing. SelectMany is
                // deferred, so the filter runs when the caller enumerates the result.
                branchDetails = groupedBranchDetailsByKey.SelectMany(g => 
                {
                    if (_changeType == RateChangeAlgorithm.MostRecentRate)
                    {
                        // Take the last rate effective within the rate period
                        return g.Where(x => x.EffectiveDate <= ratePeriodEnd).Take(1);
                    }
                    else
                    {
                        // Take the first rate effective within the rate period
                        return g.Where(x => x.EffectiveDate <= ratePeriodStart).Take(1);
                    }
                });
            }
        }

        /// <summary>
        /// This handler has no per-branch setup.
        /// </summary>
        public void SetRateTableDetails(IEnumerable<IRateTableDetail> currentBranchDetails, IEnumerable<IRateTableDetail> allEffectiveDetails)
        {

        }

        public Result BeforeChargeCalculation(IRateTableDetail currentDetail)
        {
            Result result = Result.Success;

            if (_hasRateSplit)
            {
                // NumberRateChangeDays takes the charge-day count and is not restored in
                // AfterChargeCalculation.
                currentDetail.NumberRateChangeDays = currentDetail.NumberChargeDays;
                _originalIsDisableRateChangeProration = currentDetail.IsRateChangeProrationDisabled;
                _originalIsProrateStepsOnRateChange = currentDetail.IsProrateStepsOnRateChange;
                currentDetail.IsRateChangeProrationDisabled = true;
            }

            return result;
        }

        public Result AfterChargeCalculation(IRateTableDetail currentDetail)
        {
            Result result = Result.Success;

            if (_hasRateSplit)
            {
                // Restores the proration flag that BeforeChargeCalculation set to true.
                currentDetail.IsRateChangeProrationDisabled = _originalIsDisableRateChangeProration;
                // Restored to the value saved before the calculation.
                currentDetail.IsProrateStepsOnRateChange = _originalIsProrateStepsOnRateChange;
            }

            return result;
        }
    }
}
