// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Resources.RateTable;

namespace Welririx.Platform.Components
{
    /// <summary>A line-item setup (BILLING.LINEITEMSETUP); its charge is the setup's flat amount.</summary>
    public class LineItemSetup : Component, ILineItemSetup
    {
        public LineItemSetup(IAccessUser user) : base(user)
        {
        }

        public int LineItemSetupKey { get; set; }
        public bool IsLoaded { get; private set; }
        public string PrintText { get; private set; }
        public decimal ChargeAmount { get; private set; }

        public Result Load()
        {
            var row = QueryRow("SELECT * FROM BILLING.LINEITEMSETUP WHERE LINEITEMSETUPKEY = @Key", P("Key", LineItemSetupKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Line-item setup " + LineItemSetupKey + " does not exist");
            PrintText = Converter.CastToString(row["PRINTTEXT"]);
            ChargeAmount = Converter.ConvertToDecimal(row["CHARGEAMT"]);
            IsLoaded = true;
            return Result.Success;
        }

        public Result CalculateAccountChargeAmount(IProcessUtility processUtility, DateTime asOf, IAccount account, int quantity, string unit, ref ICalculationDetailCollection calculationDetails, ref decimal amount)
        {
            if (!IsLoaded)
                return new Result(this, 2, ResultSeverity.Error, "Line-item setup " + LineItemSetupKey + " is not loaded");
            amount = ChargeAmount;
            calculationDetails.Add(PrintText, amount);
            return Result.Success;
        }
    }
}
