// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A bill (BILLING.BILL). The bill run hands its calculated bills to the server's formulas as
    /// these; LoadByKey reads a saved bill back.
    /// </summary>
    public class Bill : Component, IBill
    {
        public Bill(IAccessUser user) : base(user)
        {
            BillRun = new BillRun(user);
            Account = new Account(user);
            BillType = new BillTypeReference();
            LineItems = new List<ILineItem>();
        }

        public int BillKey { get; set; }
        public string BillNumber { get; set; }
        public IBillRun BillRun { get; private set; }
        public IAccount Account { get; private set; }
        public IBillTypeBase BillType { get; private set; }
        public DateTime DueDate { get; set; }
        public DateTime DelinquentDate { get; set; }
        public DateTime ExtractDate { get; set; }
        public DateTime BillDate { get; set; }
        public DateTime BillingPeriodFromDate { get; set; }
        public DateTime BillingPeriodToDate { get; set; }
        public int PaymentOrder { get; set; }
        public decimal PrincipalLineItemsAmount { get; set; }
        public decimal DepositLineItemsAmount { get; set; }
        public decimal DiscountLineItemsAmount { get; set; }
        public decimal PaymentLineItemsAmount { get; set; }
        public decimal PenaltyLineItemsAmount { get; set; }
        public decimal AdjustmentLineItemsAmount { get; set; }
        public int DaysBetweenReadings { get; set; }
        public bool IsPaid { get; set; }
        public string AddedBy { get; set; }
        private Bill _previousBill;
        public IBill PreviousBill { get { return _previousBill ?? (_previousBill = new Bill(UserInfo)); } }
        public decimal DiscountExpireAmount { get; set; }
        public DateTime DiscountExpireDate { get; set; }
        public decimal DeferredPenaltyAmount { get; set; }
        public DateTime DeferredPenaltyDate { get; set; }
        public bool IsEstimated { get; set; }
        public bool IsInterim { get; set; }
        public string IsCalculated { get; set; }
        public int Collections { get; set; }
        public int ConcessionCreditSum { get; set; }
        public bool AreAccountBalancesCalculated { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public int ReversedBill { get; set; }
        public bool IsPosted { get; set; }
        public bool IsFinalBill { get; set; }
        public int BatchIdentifier { get; set; }
        public bool HasCredit { get; set; }
        public decimal CumulativeVarianceAmount { get; set; }
        public decimal VarianceAmount { get; set; }
        public decimal ActualAmount { get; set; }
        private BudgetBillingPlan _budgetBillingPlan;
        private Settlement _settlement;

        /// <summary>The bill's budget billing plan and settlement (BUDGETBILLINGPLANKEY, SETTLEMENTKEY of the bill).</summary>
        public IBudgetBillingPlan BudgetBillingPlan { get { return _budgetBillingPlan ?? (_budgetBillingPlan = new BudgetBillingPlan(UserInfo)); } }
        public ISettlement Settlement { get { return _settlement ?? (_settlement = new Settlement(UserInfo)); } }
        public IList<ILineItem> LineItems { get; private set; }

        public Result Load()
        {
            return LoadByKey();
        }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.BILL WHERE BILLKEY = @Key", P("Key", BillKey));
            if (row == null)
                return new Result(this, 1, ResultSeverity.Error, "Bill " + BillKey + " does not exist");
            BillNumber = Converter.CastToString(row["BILLNO"]);
            BillRun.BillRunKey = Converter.CastToInt(row["BILLRUNKEY"]);
            Account.AccountKey = Converter.CastToInt(row["ACCOUNTKEY"]);
            BillType.BillTypeKey = Converter.CastToInt(row["BILLTYPEKEY"]);
            DueDate = Converter.CastToDateTime(row["DUEDATE"]);
            DelinquentDate = Converter.CastToDateTime(row["DELINQUENTDATE"]);
            ExtractDate = Converter.CastToDateTime(row["EXTRACTDATE"]);
            BillDate = Converter.CastToDateTime(row["BILLDATE"]);
            BillingPeriodFromDate = Converter.CastToDateTime(row["BILLPERFRDATE"]);
            BillingPeriodToDate = Converter.CastToDateTime(row["BILLPERTODATE"]);
            PaymentOrder = Converter.CastToInt(row["PAYORDER"]);
            PrincipalLineItemsAmount = Converter.ConvertToDecimal(row["PRINCIPALTOTALAMOUNT"]);
            DepositLineItemsAmount = Converter.ConvertToDecimal(row["DEPOSITLINEITEMSAMOUNT"]);
            DiscountLineItemsAmount = Converter.ConvertToDecimal(row["DISCOUNTLINEITEMSAMOUNT"]);
            PaymentLineItemsAmount = Converter.ConvertToDecimal(row["PAYMENTLINEITEMSAMOUNT"]);
            PenaltyLineItemsAmount = Converter.ConvertToDecimal(row["PENALTYLINEITEMSAMOUNT"]);
            AdjustmentLineItemsAmount = Converter.ConvertToDecimal(row["ADJUSTMENTLINEITEMSAMOUNT"]);
            IsPaid = Converter.StringToBoolean(row["PAIDSTAT"]);
            IsPosted = Converter.StringToBoolean(row["POSTEDFLAG"]);
            IsFinalBill = Converter.StringToBoolean(row["FINALBILLFLAG"]);
            IsEstimated = Converter.StringToBoolean(row["ESTIMATEFLAG"]);
            IsInterim = Converter.StringToBoolean(row["INTERIMFLAG"]);
            HasCredit = Converter.StringToBoolean(row["CREDITFLAG"]);
            BatchIdentifier = Converter.CastToInt(row["BATCHIDENTIFIER"]);
            PreviousBill.BillKey = Converter.CastToInt(row["PREVIOUSBILLKEY"]);
            ReversedBill = Converter.CastToInt(row["REVERSEDBILLKEY"]);
            ActualAmount = Converter.ConvertToDecimal(row["ACTUALAMT"]);
            BudgetBillingPlan.BudgetBillingPlanKey = Converter.CastToInt(row["BUDGETBILLINGPLANKEY"]);
            Settlement.SettlementKey = Converter.CastToInt(row["SETTLEMENTKEY"]);
            return Result.Success;
        }

        private class BillTypeReference : IBillTypeBase
        {
            public int BillTypeKey { get; set; }
        }
    }
}
