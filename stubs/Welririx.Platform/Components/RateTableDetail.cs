// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Resources.RateTable;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A dated node of a rate table (RESOURCES_RATETABLE.RATETABLEDETAIL): its rate (RATETYPE 1 flat
    /// RTUNIT, 2 RTUNIT a unit, 5 the steps RTUSGn/RTCHGn), its standard days (RTSTDDAYS, 0: none) and
    /// its minimum and maximum charges. While it is rated it carries the days it is charged for
    /// (NumberChargeDays) and the days of them its rate is in force (NumberRateChangeDays). Rates
    /// that follow meter readings (METERED_RG) are not part of the stand-in: meter readings are not read.
    /// </summary>
    public class RateTableDetail : IRateTableDetail
    {
        private static readonly IRateTableDetail Root = new RateTableDetail();

        private RateTableDetail()
        {
            RateTableDetailKey = 1;
        }

        public RateTableDetail(DataRow row, IRateTableSetup setup)
        {
            Row = row;
            RateTableDetailKey = Converter.CastToInt(row["RATETABLEDETAILKEY"]);
            RateTableSetup = setup;
            Branch = Root;
            EffectiveDate = Converter.CastToDateTime(row["EFFECTIVEDATE"]);
            NodeName = Converter.CastToString(row["NODENAME"]);
            NodeSource = string.Empty;
            MinimumCharge = Converter.ConvertToDecimal(row["RTMINCHG"]);
            MaximumCharge = Converter.ConvertToDecimal(row["RTMAXCHG"]);
        }

        /// <summary>The node version of the key, with its rate table.</summary>
        public static RateTableDetail Load(IAccessUser user, int rateTableDetailKey)
        {
            var provider = user.GetProvider();
            var rows = provider.Query("SELECT D.*, S.EFFECTIVEDATE AS SETUPEFFECTIVEDATE FROM RESOURCES_RATETABLE.RATETABLEDETAIL D " +
                "INNER JOIN RESOURCES_RATETABLE.RATETABLESETUP S ON S.RATETABLESETUPKEY = D.RATETABLESETUPKEY WHERE D.RATETABLEDETAILKEY = @Key",
                new[] { new DBParameter("Key", rateTableDetailKey) });
            if (rows.Rows.Count == 0)
                throw new ResultException(new Result(typeof(RateTableDetail), 1, ResultSeverity.Error, "Rate table detail " + rateTableDetailKey + " does not exist"));
            DataRow row = rows.Rows[0];
            return new RateTableDetail(row, new RateTableSetup(Converter.CastToInt(row["RATETABLESETUPKEY"]), Converter.CastToDateTime(row["SETUPEFFECTIVEDATE"])));
        }

        internal DataRow Row { get; private set; }
        public int RateTableDetailKey { get; private set; }
        public IRateTableDetail Branch { get; private set; }
        public IRateTableSetup RateTableSetup { get; private set; }
        public DateTime EffectiveDate { get; private set; }
        public string NodeName { get; private set; }
        public string NodeSource { get; private set; }
        public RateTableRateType RateType { get { return RateTableRateType.None; } }
        public bool IsRecurring { get { return false; } }
        public bool IsProrateStepsOnRateChange { get; set; }
        public bool IsRateChangeProrationDisabled { get; set; }
        public decimal MaximumCharge { get; set; }
        public decimal MinimumCharge { get; set; }
        public int NumberChargeDays { get; set; }
        public int NumberRateChangeDays { get; set; }
        public double RangeBasedUnits { get; set; }
        public int RatePerUnit { get; set; }

        /// <summary>The stand-in's rates and usages share one unit of measure.</summary>
        public void ConvertToUOM(ref double units, string unitOfMeasure)
        {
        }

        /// <summary>The part of the value for the days this rate is in force, unless that proration is switched off.</summary>
        public void ProrateRateChange(ref double units, ref double proratedValue)
        {
            if (!IsRateChangeProrationDisabled && NumberChargeDays > 0 && NumberRateChangeDays < NumberChargeDays)
                proratedValue = proratedValue * NumberRateChangeDays / NumberChargeDays;
        }

        /// <summary>The value for the charged days over the node's standard days (none set: unchanged).</summary>
        public void ProrateSingleChargeAmount(ref double units, ref double proratedValue)
        {
            int standardDays = Converter.CastToInt(Row["RTSTDDAYS"]);
            if (standardDays > 0)
                proratedValue = proratedValue * NumberChargeDays / standardDays;
        }
    }
}
