// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Resources.RateTable
{
    /// <summary>A node of a rate table.</summary>
    public interface IRateTableDetail
    {
        int RateTableDetailKey { get; }
        IRateTableDetail Branch { get; }
        IRateTableSetup RateTableSetup { get; }
        DateTime EffectiveDate { get; }
        string NodeName { get; }
        string NodeSource { get; }
        RateTableRateType RateType { get; }
        bool IsRecurring { get; }
        bool IsProrateStepsOnRateChange { get; set; }
        bool IsRateChangeProrationDisabled { get; set; }
        decimal MaximumCharge { get; set; }
        decimal MinimumCharge { get; set; }
        int NumberChargeDays { get; set; }
        int NumberRateChangeDays { get; set; }
        double RangeBasedUnits { get; set; }
        int RatePerUnit { get; set; }
        void ConvertToUOM(ref double units, string unitOfMeasure);
        void ProrateRateChange(ref double units, ref double proratedValue);
        void ProrateSingleChargeAmount(ref double units, ref double proratedValue);
    }
}
