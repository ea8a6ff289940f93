// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Data;
using Welririx.Core.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Resources.RateTable;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A line-item setup (BILLING.LINEITEMSETUP) with its bill-type entries
    /// (BILLING.BILLTYPELINEITEMSETUP), and its charges rated over its rate table.
    /// </summary>
    public class LineItemSetup : Component, ILineItemSetup
    {
        private const string NoAccountCharge = "Account-based charges are not part of the stand-in";

        public LineItemSetup(IAccessUser user) : base(user)
        {
            ValueFormula = new EventHandler(user);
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
        public RateChangeAlgorithm RateChangeAlgorithm { get { return RateChangeAlgorithm.MostRecentRate; } }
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

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.LINEITEMSETUP WHERE LINEITEMSETUPKEY = @Key", P("Key", LineItemSetupKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Line item setup " + LineItemSetupKey + " does not exist");
            Code = Converter.CastToString(row["CODE"]);
            PrintText = Converter.CastToString(row["PRINTTEXT"]);
            TypeIndicator = (LineItemSetupTypeIndicator)Enum.Parse(typeof(LineItemSetupTypeIndicator), Converter.CastToString(row["TYPEINDICATOR"]));
            OneOffTypeIndicator = (LineItemSetupOneOffOption)Enum.Parse(typeof(LineItemSetupOneOffOption), Converter.CastToString(row["ONEOFFOPTIONINDICATOR"]));
            ServiceBasedTypeIndicator = (LineItemSetupSrvBasedOption)Converter.CastToInt(row["SRVBASEDOPTIONINDICATOR"]);
            IncludeInBudgetedAmount = Converter.StringToBoolean(row["INCLUDEINBUDGETFLAG"]);
            IsBudgetBillingVariant = Converter.StringToBoolean(row["BUDGETVARIANTFLAG"]);
            _settlementLineItemSetupKey = Converter.CastToInt(row["SETTLEMENTLINEITEMSETUPKEY"]);
            ((EventHandler)ValueFormula).HandlerKey = Converter.CastToInt(row["VALUEFORMULAKEY"]);
            BillTypeLineItemSetups.Clear();
            foreach (System.Data.DataRow entry in Query("SELECT * FROM BILLING.BILLTYPELINEITEMSETUP WHERE LINEITEMSETUPKEY = @Key", P("Key", LineItemSetupKey)).Rows)
                BillTypeLineItemSetups.Add(new BillTypeLineItemSetup(entry, this));
            return Result.Success;
        }

        public Result CalculateAccountChargeAmount(IProcessUtility processUtility, DateTime serviceBeginDate, int accountKey, IAccount account, double amount, string formulaInput, ref CalculationDetailParameters calculationDetails, ref decimal chargeAmount)
        {
            throw new NotSupportedException(NoAccountCharge);
        }

        public Result CalculateAccountChargeAmount(IProcessUtility processUtility, DateTime serviceBeginDate, int accountKey, IAccount account, double amount, string formulaInput, ref ArrayList calculationDetails, ref decimal chargeAmount)
        {
            throw new NotSupportedException(NoAccountCharge);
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
        /// Rates the units over the setup's rate table (RESOURCES_RATETABLE.RATETABLESETUP, the latest
        /// effective on or before the period end) and its details (per node, the latest effective on or
        /// before the period end). A detail charges RTUNIT (rate type 1, flat), units x RTUNIT (2, per
        /// unit) or the steps RTUSGn/RTCHGn (5, stepped: units up to RTUSGn at RTCHGn each); with
        /// RTSTDDAYS above 0 the charge is prorated by the service days over the standard days; then
        /// the minimum and maximum charges apply. Each detail adds one calculation detail row.
        /// </summary>
        private Result Rate(IProcessUtility processUtility, double allUnits, ref bool minimumChargeApplied, ref decimal chargeAmount, ref ArrayList calculationDetails, Hashtable unitsByNode = null)
        {
            try
            {
                DateTime periodEnd = processUtility.EffectivePeriodEnd;
                var details = Query(
                    "SELECT D.* FROM RESOURCES_RATETABLE.RATETABLEDETAIL D WHERE D.RATETABLESETUPKEY = " +
                    "(SELECT S.RATETABLESETUPKEY FROM RESOURCES_RATETABLE.RATETABLESETUP S " +
                    "WHERE S.LINEITEMSETUPKEY = @Setup AND S.EFFECTIVEDATE <= @PeriodEnd ORDER BY S.EFFECTIVEDATE DESC LIMIT 1) AND D.EFFECTIVEDATE <= @PeriodEnd " +
                    "AND D.EFFECTIVEDATE = (SELECT MAX(N.EFFECTIVEDATE) FROM RESOURCES_RATETABLE.RATETABLEDETAIL N WHERE N.RATETABLESETUPKEY = D.RATETABLESETUPKEY " +
                    "AND N.NODENAME = D.NODENAME AND N.EFFECTIVEDATE <= @PeriodEnd) ORDER BY D.SORTORDER",
                    P("Setup", LineItemSetupKey), P("PeriodEnd", periodEnd));
                if (details.Rows.Count == 0)
                    return new Result(this, 3, ResultSeverity.Error, "No rate table is effective for line item setup " + Code + " on " + periodEnd.ToShortDateString());

                decimal total = 0;
                foreach (System.Data.DataRow detail in details.Rows)
                {
                    string node = Converter.CastToString(detail["NODENAME"]);
                    double units = unitsByNode != null && node != null && unitsByNode.ContainsKey(node) ? Converter.CastToDouble(unitsByNode[node]) : allUnits;
                    int rateType = Converter.CastToInt(detail["RATETYPE"]);
                    decimal unitRate = Converter.ConvertToDecimal(detail["RTUNIT"]);
                    decimal amount;
                    var steps = new decimal[10, 2];
                    int numberOfSteps = 0;
                    if (rateType == 1)
                        amount = unitRate;
                    else if (rateType == 5)
                    {
                        amount = 0;
                        double left = units, lower = 0;
                        for (int i = 1; i <= 10 && left > 0 && detail["RTUSG" + i] != DBNull.Value; i++)
                        {
                            double upper = Converter.CastToDouble(detail["RTUSG" + i]);
                            double inStep = Math.Min(left, upper - lower);
                            decimal stepCharge = (decimal)inStep * Converter.ConvertToDecimal(detail["RTCHG" + i]);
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

                    int standardDays = Converter.CastToInt(detail["RTSTDDAYS"]);
                    if (standardDays > 0)
                        amount = amount * processUtility.NumberServiceDays / standardDays;
                    decimal minimum = Converter.ConvertToDecimal(detail["RTMINCHG"]);
                    decimal maximum = Converter.ConvertToDecimal(detail["RTMAXCHG"]);
                    if (minimum > 0 && amount < minimum)
                    {
                        amount = minimum;
                        minimumChargeApplied = true;
                    }
                    if (maximum > 0 && amount > maximum)
                        amount = maximum;
                    amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
                    total += amount;

                    var row = new DBParameterCollection
                    {
                        new DBParameter("@RATETABLEDETAILKEY", detail["RATETABLEDETAILKEY"], DbType.Int32),
                        new DBParameter("@RTRATECODE", detail["NODENAME"], DbType.String),
                        new DBParameter("@RTUNIT", unitRate, DbType.Decimal),
                        new DBParameter("@RTMINCHG", minimum, DbType.Decimal),
                        new DBParameter("@RTMAXCHG", maximum, DbType.Decimal),
                        new DBParameter("@RTSTDDAYS", standardDays, DbType.Int32),
                        new DBParameter("@RTUSGDAYS", processUtility.NumberServiceDays, DbType.Int32),
                        new DBParameter("@NUMBEROFSTEPS", numberOfSteps, DbType.Int32),
                        new DBParameter("@CONVERTEDUNITS", units, DbType.Double),
                        new DBParameter("@TOTALBILLABLEUSAGE", units, DbType.Double),
                        new DBParameter("@FULLAMT", amount, DbType.Decimal),
                        new DBParameter("@EFFDATE", processUtility.EffectivePeriodBegin, DbType.DateTime),
                        new DBParameter("@EFFTODATE", periodEnd, DbType.DateTime),
                        new DBParameter("@ADDBY", UserInfo.UserName, DbType.String)
                    };
                    for (int i = 1; i <= numberOfSteps; i++)
                    {
                        row.Add(new DBParameter("@RTUSG" + i, steps[i - 1, 0], DbType.Decimal));
                        row.Add(new DBParameter("@RTCHG" + i, steps[i - 1, 1], DbType.Decimal));
                    }
                    calculationDetails.Add(row);
                }
                chargeAmount = total;
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 4, ResultSeverity.Error, "Rating of line item setup " + Code + " failed", e);
            }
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
