// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Resources.RateTable;

namespace Welririx.Billing
{
    /// <summary>A bill (BILLING.BILL).</summary>
    public interface IBill : IComponent
    {
        int BillKey { get; set; }
        string BillNumber { get; set; }
        IBillRun BillRun { get; }
        IAccount Account { get; }
        IBillTypeBase BillType { get; }
        DateTime DueDate { get; set; }
        DateTime DelinquentDate { get; set; }
        DateTime ExtractDate { get; set; }
        DateTime BillDate { get; set; }
        DateTime BillingPeriodFromDate { get; set; }
        DateTime BillingPeriodToDate { get; set; }
        int PaymentOrder { get; set; }
        decimal PrincipalLineItemsAmount { get; set; }
        decimal DepositLineItemsAmount { get; set; }
        decimal DiscountLineItemsAmount { get; set; }
        decimal PaymentLineItemsAmount { get; set; }
        decimal PenaltyLineItemsAmount { get; set; }
        decimal AdjustmentLineItemsAmount { get; set; }
        int DaysBetweenReadings { get; set; }
        bool IsPaid { get; set; }
        string AddedBy { get; set; }
        IBill PreviousBill { get; }
        decimal DiscountExpireAmount { get; set; }
        DateTime DiscountExpireDate { get; set; }
        decimal DeferredPenaltyAmount { get; set; }
        DateTime DeferredPenaltyDate { get; set; }
        bool IsEstimated { get; set; }
        bool IsInterim { get; set; }
        string IsCalculated { get; set; }
        int Collections { get; set; }
        int ConcessionCreditSum { get; set; }
        bool AreAccountBalancesCalculated { get; set; }
        DateTime CreatedDateTime { get; set; }
        int ReversedBill { get; set; }
        bool IsPosted { get; set; }
        bool IsFinalBill { get; set; }
        int BatchIdentifier { get; set; }
        bool HasCredit { get; set; }
        decimal CumulativeVarianceAmount { get; set; }
        decimal VarianceAmount { get; set; }
        decimal ActualAmount { get; set; }
        IBudgetBillingPlan BudgetBillingPlan { get; }
        ISettlement Settlement { get; }
        IList<ILineItem> LineItems { get; }
        Result Load();
        Result LoadByKey();
    }
}
