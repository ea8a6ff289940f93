// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using Welririx.Core;

namespace Welririx.Resources.RateTable
{
    /// <summary>Handles a rate change inside a billing period.</summary>
    public interface IRateChangeHandler
    {
        void FilterRateTables(ref IEnumerable<IRateTableSetup> effectiveTables);
        void FilterBranchDetails(ref IEnumerable<IRateTableDetail> branchDetails);
        void SetRateTableDetails(IEnumerable<IRateTableDetail> currentBranchDetails, IEnumerable<IRateTableDetail> allEffectiveDetails);
        Result BeforeChargeCalculation(IRateTableDetail currentDetail);
        Result AfterChargeCalculation(IRateTableDetail currentDetail);
    }
}
