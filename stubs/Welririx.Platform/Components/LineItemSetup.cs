// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Resources.RateTable;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A line-item setup (BILLING.LINEITEMSETUP) with its bill-type entries
    /// (BILLING.BILLTYPELINEITEMSETUP). An account charge of the delinquency actions is the
    /// setup's flat amount (CHARGEAMT). Rate-table charges are not part of the stand-in.
    /// </summary>
    public class LineItemSetup : Component, ILineItemSetup
    {
        private const string NoRating = "Rate-table charges are not part of the stand-in";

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
        public bool IncludeInBudgetedAmount { get { return false; } }
        public bool IsBudgetBillingVariant { get { return false; } }
        public RateChangeAlgorithm RateChangeAlgorithm { get { return RateChangeAlgorithm.MostRecentRate; } }
        public LineItemSetupSrvBasedOption ServiceBasedTypeIndicator { get { return LineItemSetupSrvBasedOption.None; } }
        public ILineItemSetup SettlementLineItemSetup { get { return null; } }
        public IList BillTypeLineItemSetups { get; private set; }
        public bool IsLoaded { get; private set; }
        public decimal ChargeAmount { get; private set; }

        public Result Load()
        {
            return LoadByKey();
        }

        public Result CalculateAccountChargeAmount(IProcessUtility processUtility, DateTime asOf, IAccount account, int quantity, string unit, ref ICalculationDetailCollection calculationDetails, ref decimal amount)
        {
            if (!IsLoaded)
                return new Result(this, 2, ResultSeverity.Error, "Line-item setup " + LineItemSetupKey + " is not loaded");
            amount = ChargeAmount;
            calculationDetails.Add(PrintText, amount);
            return Result.Success;
        }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.LINEITEMSETUP WHERE LINEITEMSETUPKEY = @Key", P("Key", LineItemSetupKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Line item setup " + LineItemSetupKey + " does not exist");
            Code = Converter.CastToString(row["CODE"]);
            ChargeAmount = Converter.ConvertToDecimal(row["CHARGEAMT"]);
            IsLoaded = true;
            PrintText = Converter.CastToString(row["PRINTTEXT"]);
            TypeIndicator = (LineItemSetupTypeIndicator)Enum.Parse(typeof(LineItemSetupTypeIndicator), Converter.CastToString(row["TYPEINDICATOR"]));
            OneOffTypeIndicator = (LineItemSetupOneOffOption)Enum.Parse(typeof(LineItemSetupOneOffOption), Converter.CastToString(row["ONEOFFOPTIONINDICATOR"]));
            ValueFormula.HandlerKey = Math.Max(1, Converter.CastToInt(row["VALUEFORMULAKEY"]));
            BillTypeLineItemSetups.Clear();
            foreach (System.Data.DataRow entry in Query("SELECT * FROM BILLING.BILLTYPELINEITEMSETUP WHERE LINEITEMSETUPKEY = @Key", P("Key", LineItemSetupKey)).Rows)
                BillTypeLineItemSetups.Add(new BillTypeLineItemSetup(entry, this));
            return Result.Success;
        }

        public Result CalculateAccountChargeAmount(IProcessUtility processUtility, DateTime serviceBeginDate, int accountKey, IAccount account, double amount, string formulaInput, ref CalculationDetailParameters calculationDetails, ref decimal chargeAmount)
        {
            throw new NotSupportedException(NoRating);
        }

        public Result CalculateAccountChargeAmount(IProcessUtility processUtility, DateTime serviceBeginDate, int accountKey, IAccount account, double amount, string formulaInput, ref ArrayList calculationDetails, ref decimal chargeAmount)
        {
            throw new NotSupportedException(NoRating);
        }

        public Result CalculateConsumptionChargeAmount(IProcessUtility processUtility, ref bool minimumChargeApplied, ref double usage, ref decimal chargeAmount, ref ArrayList calculationDetails)
        {
            throw new NotSupportedException(NoRating);
        }

        public Result CalculatePercentageChargeAmount(IProcessUtility processUtility, ref bool minimumChargeApplied, ref double usage, ref decimal chargeAmount, ref ArrayList calculationDetails)
        {
            throw new NotSupportedException(NoRating);
        }

        public Result CalculateQuantityChargeAmount(IProcessUtility processUtility, ref bool minimumChargeApplied, ref decimal chargeAmount, ref ArrayList calculationDetails)
        {
            throw new NotSupportedException(NoRating);
        }

        public Result CalculateTradeWasteChargeAmount(IProcessUtility processUtility, ref bool minimumChargeApplied, ref double usage, ref decimal chargeAmount, ref ArrayList calculationDetails)
        {
            throw new NotSupportedException(NoRating);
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
