// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Welririx.Core.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Resources.RateTable;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A line-item setup (BILLING.LINEITEMSETUP) with its bill-type entries
    /// (BILLING.BILLTYPELINEITEMSETUP), and its charges rated over its rate table. Account
    /// charges (a bill type's minimum charge, surcharges, the delinquency actions' charges) are
    /// rated as of a date.
    /// </summary>
    public class LineItemSetup : Component, ILineItemSetup
    {
        public LineItemSetup(IAccessUser user) : base(user)
        {
            ValueFormula = new FormulaEventHandler(user, 1);
            BillTypeLineItemSetups = new ArrayList();
        }

        public int LineItemSetupKey { get; set; }
        public string Code { get; private set; }
        public string PrintText { get; private set; }
        public LineItemSetupTypeIndicator TypeIndicator { get; private set; }
        public LineItemSetupOneOffOption OneOffTypeIndicator { get; private set; }
        public IEventHandler ValueFormula { get; private set; }
        public bool IncludeInBudgetedAmount { get; private set; }
        public bool IsBudgetBillingVariant { get; private set; }
        public RateChangeAlgorithm RateChangeAlgorithm { get; private set; }
        public LineItemSetupSrvBasedOption ServiceBasedTypeIndicator { get; private set; }
        private int _settlementLineItemSetupKey;
        private ILineItemSetup _settlementLineItemSetup;

        /// <summary>The setup that a budget-billing variance of this setup is settled on, or null.</summary>
        public ILineItemSetup SettlementLineItemSetup
        {
            get
            {
                if (_settlementLineItemSetup == null && _settlementLineItemSetupKey > 1)
                {
                    var setup = new LineItemSetup(UserInfo) { LineItemSetupKey = _settlementLineItemSetupKey };
                    setup.LoadByKey().Assert();
                    _settlementLineItemSetup = setup;
                }
                return _settlementLineItemSetup;
            }
        }
        public IList BillTypeLineItemSetups { get; private set; }
        public bool IsLoaded { get; private set; }

        public Result Load()
        {
            return LoadByKey();
        }

        /// <summary>The account charge of a delinquency action: the quantity rated as of the date, as the overload below rates.</summary>
        public Result CalculateAccountChargeAmount(IProcessUtility processUtility, DateTime asOf, IAccount account, int quantity, string unit, ref ICalculationDetailCollection calculationDetails, ref decimal amount)
        {
            ArrayList details = new CalculationDetailParameters();
            var result = CalculateAccountChargeAmount(processUtility, asOf, account.AccountKey, account, quantity, unit, ref details, ref amount);
            foreach (DBParameterCollection detail in details)
                calculationDetails.Add(detail);
            return result;
        }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.LINEITEMSETUP WHERE LINEITEMSETUPKEY = @Key", P("Key", LineItemSetupKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Line item setup " + LineItemSetupKey + " does not exist");
            Code = Converter.CastToString(row["CODE"]);
            IsLoaded = true;
            PrintText = Converter.CastToString(row["PRINTTEXT"]);
            TypeIndicator = (LineItemSetupTypeIndicator)Converter.CastToInt(row["TYPEINDICATOR"]);
            OneOffTypeIndicator = (LineItemSetupOneOffOption)Enum.Parse(typeof(LineItemSetupOneOffOption), Converter.CastToString(row["ONEOFFOPTIONINDICATOR"]));
            ServiceBasedTypeIndicator = (LineItemSetupSrvBasedOption)Converter.CastToInt(row["SRVBASEDOPTIONINDICATOR"]);
            RateChangeAlgorithm = (RateChangeAlgorithm)Converter.CastToInt(row["RATECHANGEALGORITHM"]);
            IncludeInBudgetedAmount = Converter.StringToBoolean(row["INCLUDEINBUDGETFLAG"]);
            IsBudgetBillingVariant = Converter.StringToBoolean(row["BUDGETVARIANTFLAG"]);
            _settlementLineItemSetupKey = Converter.CastToInt(row["SETTLEMENTLINEITEMSETUPKEY"]);
            ValueFormula.HandlerKey = Math.Max(1, Converter.CastToInt(row["VALUEFORMULAKEY"]));
            BillTypeLineItemSetups.Clear();
            foreach (System.Data.DataRow entry in Query("SELECT * FROM BILLING.BILLTYPELINEITEMSETUP WHERE LINEITEMSETUPKEY = @Key", P("Key", LineItemSetupKey)).Rows)
                BillTypeLineItemSetups.Add(new BillTypeLineItemSetup(entry, this));
            return Result.Success;
        }

        public Result CalculateAccountChargeAmount(IProcessUtility processUtility, DateTime serviceBeginDate, int accountKey, IAccount account, double amount, string formulaInput, ref CalculationDetailParameters calculationDetails, ref decimal chargeAmount)
        {
            ArrayList details = calculationDetails ?? new CalculationDetailParameters();
            var result = CalculateAccountChargeAmount(processUtility, serviceBeginDate, accountKey, account, amount, formulaInput, ref details, ref chargeAmount);
            calculationDetails = (CalculationDetailParameters)details;
            return result;
        }

        /// <summary>
        /// The account's charge: the amount's units (or the flat rate) rated over the setup's rate
        /// table as in force on the service begin date (the default date: today), with no service's
        /// rate-change handler, no proration by days and no rounding (a surcharge's rate is a
        /// fraction such as 0.015, which the caller applies and rounds).
        /// </summary>
        public Result CalculateAccountChargeAmount(IProcessUtility processUtility, DateTime serviceBeginDate, int accountKey, IAccount account, double amount, string formulaInput, ref ArrayList calculationDetails, ref decimal chargeAmount)
        {
            if (!IsLoaded)
                return new Result(this, 2, ResultSeverity.Error, "Line-item setup " + LineItemSetupKey + " is not loaded");
            DateTime asOf = (serviceBeginDate == NullDefault.DateTimeDefault ? ServerApplication.GetDateToday() : serviceBeginDate).Date;
            bool minimumChargeApplied = false;
            if (calculationDetails == null)
                calculationDetails = new CalculationDetailParameters();
            return Rate(asOf, asOf, null, null, false, amount, ref minimumChargeApplied, ref chargeAmount, ref calculationDetails);
        }

        /// <summary>The charge for the range-based units (usage, area or annual amount) of the period.</summary>
        public Result CalculateConsumptionChargeAmount(IProcessUtility processUtility, ref bool minimumChargeApplied, ref double usage, ref decimal chargeAmount, ref ArrayList calculationDetails)
        {
            usage = processUtility.RangeBasedUnits;
            return Rate(processUtility, processUtility.RangeBasedUnits, ref minimumChargeApplied, ref chargeAmount, ref calculationDetails);
        }

        /// <summary>The charge for the benchmarked usage (average annual consumption).</summary>
        public Result CalculatePercentageChargeAmount(IProcessUtility processUtility, ref bool minimumChargeApplied, ref double usage, ref decimal chargeAmount, ref ArrayList calculationDetails)
        {
            usage = processUtility.BenchMarkedUsage;
            return Rate(processUtility, processUtility.BenchMarkedUsage, ref minimumChargeApplied, ref chargeAmount, ref calculationDetails);
        }

        /// <summary>The charge for a quantity: the range-based units, or one when there are none.</summary>
        public Result CalculateQuantityChargeAmount(IProcessUtility processUtility, ref bool minimumChargeApplied, ref decimal chargeAmount, ref ArrayList calculationDetails)
        {
            double units = processUtility.RangeBasedUnits > 0 ? processUtility.RangeBasedUnits : 1;
            return Rate(processUtility, units, ref minimumChargeApplied, ref chargeAmount, ref calculationDetails);
        }

        /// <summary>The charge for the waste-type units gathered by the service: a rate node named after a waste type code rates that type's units, any other node all of them.</summary>
        public Result CalculateTradeWasteChargeAmount(IProcessUtility processUtility, ref bool minimumChargeApplied, ref double usage, ref decimal chargeAmount, ref ArrayList calculationDetails)
        {
            double units = 0;
            foreach (DictionaryEntry entry in processUtility.WasteTypes)
                units += Converter.CastToDouble(entry.Value);
            usage = units;
            return Rate(processUtility, units, ref minimumChargeApplied, ref chargeAmount, ref calculationDetails, processUtility.WasteTypes);
        }

        /// <summary>
        /// Rates the units over the setup's rate table: the latest (RESOURCES_RATETABLE.RATETABLESETUP)
        /// effective on or before the period end, and of its nodes (RATETABLEDETAIL) each version in
        /// force during the period. A version charges RTUNIT (rate type 1, flat), units x RTUNIT (2, per
        /// unit) or the steps RTUSGn/RTCHGn (5, stepped: units up to RTUSGn at RTCHGn each); with
        /// RTSTDDAYS above 0 it is prorated by the service days over the standard days; where a rate
        /// changes within the period each version is prorated by the days it is in force, unless that
        /// proration is switched off; then the version's minimum and maximum charges apply. The
        /// service's rate-change handler (if any) filters the tables and nodes and wraps each charge.
        /// Each version rated adds one calculation detail row.
        /// </summary>
        private Result Rate(IProcessUtility processUtility, double allUnits, ref bool minimumChargeApplied, ref decimal chargeAmount, ref ArrayList calculationDetails, Hashtable unitsByNode = null)
        {
            DateTime periodStart, periodEnd;
            processUtility.GetRateUsageComparisonDays(out periodStart, out periodEnd);
            return Rate(periodStart, periodEnd, processUtility.RateChangeHandler, processUtility.NumberServiceDays, true, allUnits, ref minimumChargeApplied, ref chargeAmount, ref calculationDetails, unitsByNode);
        }

        /// <summary>
        /// Rates the units over the period; without service days (null) no node is prorated by its
        /// standard days, and each version's charge is rounded to cents only where asked.
        /// </summary>
        private Result Rate(DateTime periodStart, DateTime periodEnd, IRateChangeHandler handler, int? serviceDays, bool roundToCents, double allUnits, ref bool minimumChargeApplied, ref decimal chargeAmount, ref ArrayList calculationDetails, Hashtable unitsByNode = null)
        {
            try
            {
                IEnumerable<IRateTableSetup> tables = Query(
                    "SELECT RATETABLESETUPKEY, EFFECTIVEDATE FROM RESOURCES_RATETABLE.RATETABLESETUP WHERE LINEITEMSETUPKEY = @Setup AND EFFECTIVEDATE <= @PeriodEnd ORDER BY EFFECTIVEDATE DESC",
                    P("Setup", LineItemSetupKey), P("PeriodEnd", periodEnd)).Rows.Cast<DataRow>()
                    .Select(r => (IRateTableSetup)new RateTableSetup(Converter.CastToInt(r["RATETABLESETUPKEY"]), Converter.CastToDateTime(r["EFFECTIVEDATE"]))).ToList();
                if (handler != null)
                    handler.FilterRateTables(ref tables);
                IRateTableSetup table = tables.FirstOrDefault();
                if (table == null)
                    return new Result(this, 3, ResultSeverity.Error, "No rate table is effective for line item setup " + Code + " on " + periodEnd.ToShortDateString());

                var versions = Query("SELECT * FROM RESOURCES_RATETABLE.RATETABLEDETAIL WHERE RATETABLESETUPKEY = @Table AND EFFECTIVEDATE <= @PeriodEnd ORDER BY SORTORDER, EFFECTIVEDATE DESC",
                    P("Table", table.RateTableSetupKey), P("PeriodEnd", periodEnd)).Rows.Cast<DataRow>().Select(r => new RateTableDetail(r, table)).ToList();
                // Of each node, the version in force at the period start and those starting within the period.
                IEnumerable<IRateTableDetail> effective = versions.Where(v => v.EffectiveDate > periodStart ||
                    v == versions.FirstOrDefault(o => o.NodeName == v.NodeName && o.EffectiveDate <= periodStart)).Cast<IRateTableDetail>().ToList();
                IEnumerable<IRateTableDetail> branch = effective;
                if (handler != null)
                {
                    handler.FilterBranchDetails(ref branch);
                    handler.SetRateTableDetails(branch, effective);
                }

                int periodDays = (periodEnd.Date - periodStart.Date).Days + 1;
                decimal total = 0;
                var result = Result.Success;
                foreach (var node in branch.Cast<RateTableDetail>().GroupBy(d => d.NodeName))
                {
                    var nodeVersions = node.OrderBy(d => d.EffectiveDate).ToList();
                    for (int n = 0; n < nodeVersions.Count; n++)
                    {
                        RateTableDetail detail = nodeVersions[n];
                        DateTime from = detail.EffectiveDate > periodStart ? detail.EffectiveDate.Date : periodStart.Date;
                        DateTime to = n + 1 < nodeVersions.Count ? nodeVersions[n + 1].EffectiveDate.Date.AddDays(-1) : periodEnd.Date;
                        detail.NumberChargeDays = periodDays;
                        detail.NumberRateChangeDays = (to - from).Days + 1;
                        detail.RangeBasedUnits = unitsByNode != null && detail.NodeName != null && unitsByNode.ContainsKey(detail.NodeName) ? Converter.CastToDouble(unitsByNode[detail.NodeName]) : allUnits;
                        if (handler != null)
                            result += handler.BeforeChargeCalculation(detail);
                        total += RateVersion(serviceDays, roundToCents, detail, ref minimumChargeApplied, calculationDetails, from, to);
                        if (handler != null)
                            result += handler.AfterChargeCalculation(detail);
                    }
                }
                chargeAmount = total;
                return result;
            }
            catch (Exception e)
            {
                return new Result(this, 4, ResultSeverity.Error, "Rating of line item setup " + Code + " failed", e);
            }
        }

        private decimal RateVersion(int? serviceDays, bool roundToCents, RateTableDetail detail, ref bool minimumChargeApplied, ArrayList calculationDetails, DateTime from, DateTime to)
        {
            DataRow row = detail.Row;
            double units = detail.RangeBasedUnits;
            int rateType = Converter.CastToInt(row["RATETYPE"]);
            decimal unitRate = Converter.ConvertToDecimal(row["RTUNIT"]);
            decimal amount;
            var steps = new decimal[10, 2];
            int numberOfSteps = 0;
            if (rateType == 1)
                amount = unitRate;
            else if (rateType == 5)
            {
                amount = 0;
                double left = units, lower = 0;
                for (int i = 1; i <= 10 && left > 0 && row["RTUSG" + i] != DBNull.Value; i++)
                {
                    double upper = Converter.CastToDouble(row["RTUSG" + i]);
                    double inStep = Math.Min(left, upper - lower);
                    decimal stepCharge = (decimal)inStep * Converter.ConvertToDecimal(row["RTCHG" + i]);
                    steps[i - 1, 0] = (decimal)inStep;
                    steps[i - 1, 1] = stepCharge;
                    amount += stepCharge;
                    left -= inStep;
                    lower = upper;
                    numberOfSteps = i;
                }
            }
            else
                amount = (decimal)units * unitRate;

            int standardDays = Converter.CastToInt(row["RTSTDDAYS"]);
            if (standardDays > 0 && serviceDays.HasValue)
                amount = amount * serviceDays.Value / standardDays;
            if (!detail.IsRateChangeProrationDisabled && detail.NumberRateChangeDays < detail.NumberChargeDays)
                amount = amount * detail.NumberRateChangeDays / detail.NumberChargeDays;
            if (detail.MinimumCharge > 0 && amount < detail.MinimumCharge)
            {
                amount = detail.MinimumCharge;
                minimumChargeApplied = true;
            }
            if (detail.MaximumCharge > 0 && amount > detail.MaximumCharge)
                amount = detail.MaximumCharge;
            if (roundToCents)
                amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);

            var parameters = new DBParameterCollection
            {
                new DBParameter("@RATETABLEDETAILKEY", detail.RateTableDetailKey, DbType.Int32),
                new DBParameter("@RTRATECODE", detail.NodeName, DbType.String),
                new DBParameter("@RTUNIT", unitRate, DbType.Decimal),
                new DBParameter("@RTMINCHG", detail.MinimumCharge, DbType.Decimal),
                new DBParameter("@RTMAXCHG", detail.MaximumCharge, DbType.Decimal),
                new DBParameter("@RTSTDDAYS", standardDays, DbType.Int32),
                new DBParameter("@RTUSGDAYS", serviceDays ?? 0, DbType.Int32),
                new DBParameter("@NUMBEROFSTEPS", numberOfSteps, DbType.Int32),
                new DBParameter("@CONVERTEDUNITS", units, DbType.Double),
                new DBParameter("@TOTALBILLABLEUSAGE", units, DbType.Double),
                new DBParameter("@FULLAMT", amount, DbType.Decimal),
                new DBParameter("@EFFDATE", from, DbType.DateTime),
                new DBParameter("@EFFTODATE", to, DbType.DateTime),
                new DBParameter("@ADDBY", UserInfo.UserName, DbType.String)
            };
            for (int i = 1; i <= numberOfSteps; i++)
            {
                parameters.Add(new DBParameter("@RTUSG" + i, steps[i - 1, 0], DbType.Decimal));
                parameters.Add(new DBParameter("@RTCHG" + i, steps[i - 1, 1], DbType.Decimal));
            }
            calculationDetails.Add(parameters);
            return amount;
        }

        private class BillTypeLineItemSetup : IBillTypeLineItemSetup
        {
            public BillTypeLineItemSetup(System.Data.DataRow row, ILineItemSetup setup)
            {
                BillType = new BillTypeReference { BillTypeKey = Converter.CastToInt(row["BILLTYPEKEY"]) };
                LineItemSetup = setup;
                PrintOrder = Converter.CastToInt(row["PRINTORDER"]);
                PrincipalPayOrder = Converter.CastToInt(row["PRINCIPALPAYORDER"]);
                PenaltyPayOrder = Converter.CastToInt(row["PENALTYPAYORDER"]);
            }

            public IBillTypeBase BillType { get; private set; }
            public ILineItemSetup LineItemSetup { get; private set; }
            public int PrintOrder { get; private set; }
            public int PrincipalPayOrder { get; private set; }
            public int PenaltyPayOrder { get; private set; }
        }

        private class BillTypeReference : IBillTypeBase
        {
            public int BillTypeKey { get; set; }
        }
    }
}
