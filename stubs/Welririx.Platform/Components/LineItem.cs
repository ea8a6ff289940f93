// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>A line item of a bill (BILLING.LINEITEM); it is paid when its transactions add up to 0 or less.</summary>
    public class LineItem : Component, ILineItem
    {
        public LineItem(IAccessUser user) : base(user)
        {
            LineItemSetup = new LineItemSetup(user);
            Bill = new Bill(user);
        }

        public long LineItemKey { get; set; }
        public ILineItemSetup LineItemSetup { get; private set; }
        public int PrincipalPayOrder { get; set; }
        public int PenaltyPayOrder { get; set; }
        public int PrintOrder { get; set; }
        public string PrintText { get; set; }
        public decimal LineItemAmount { get; set; }
        public bool IsPaid { get; set; }
        public double LineItemUnits { get; set; }
        public double BillableUsage { get; set; }
        public IBill Bill { get; set; }
        public string AddedBy { get; set; }
        private IAccountService _accountService;

        /// <summary>The line item's account service (the server's account-service component).</summary>
        public IAccountService AccountService
        {
            get { return _accountService ?? (_accountService = ServerApplication.NewComponent<IAccountService>(UserInfo)); }
        }
        public decimal ActualAmount { get; set; }
        public bool IsVariant { get; set; }
        public bool IsIncludedInBudgetedAmount { get; set; }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.LINEITEM WHERE LINEITEMKEY = @Key", P("Key", LineItemKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Line item " + LineItemKey + " does not exist");
            LineItemSetup.LineItemSetupKey = Converter.CastToInt(row["LINEITEMSETUPKEY"]);
            Bill.BillKey = Converter.CastToInt(row["BILLKEY"]);
            if (Converter.CastToInt(row["ACCOUNTSERVICEKEY"]) > 1)
                AccountService.AccountServiceKey = Converter.CastToInt(row["ACCOUNTSERVICEKEY"]);
            PrincipalPayOrder = Converter.CastToInt(row["PRINCIPALPAYORDER"]);
            PenaltyPayOrder = Converter.CastToInt(row["PENALTYPAYORDER"]);
            PrintOrder = Converter.CastToInt(row["PRINTORDER"]);
            PrintText = Converter.CastToString(row["PRINTTEXT"]);
            LineItemAmount = Converter.ConvertToDecimal(row["LINEITEMAMT"]);
            ActualAmount = Converter.ConvertToDecimal(row["ACTUALAMT"]);
            LineItemUnits = Converter.CastToDouble(row["LINEITEMUNITS"]);
            BillableUsage = Converter.CastToDouble(row["LINEITEMUSAGE"]);
            IsPaid = Converter.StringToBoolean(row["PAIDSTAT"]);
            IsVariant = Converter.StringToBoolean(row["VARIANTFLAG"]);
            IsIncludedInBudgetedAmount = Converter.StringToBoolean(row["BUDGETEDAMOUNTFLAG"]);
            AddedBy = Converter.CastToString(row["ADDBY"]);
            return Result.Success;
        }

        public Result SetPaidStatusFlagAndValidateDebts(bool isPaid)
        {
            return SetPaid(isPaid);
        }

        public Result ValidatePaidStatusFlag()
        {
            try
            {
                decimal balance = Converter.ConvertToDecimal(Scalar("SELECT SUM(TRANAMT) FROM BILLING.ACCTTRAN WHERE LINEITEMKEY = @Key", P("Key", LineItemKey)));
                return SetPaid(balance <= 0);
            }
            catch (Exception e)
            {
                return new Result(this, 2, ResultSeverity.Error, "Paid status of line item " + LineItemKey + " not validated", e);
            }
        }

        private Result SetPaid(bool isPaid)
        {
            try
            {
                Execute("UPDATE BILLING.LINEITEM SET PAIDSTAT = @Paid WHERE LINEITEMKEY = @Key", P("Paid", isPaid ? "Y" : "N"), P("Key", LineItemKey));
                IsPaid = isPaid;
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 3, ResultSeverity.Error, "Paid status of line item " + LineItemKey + " not set", e);
            }
        }
    }
}
