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
    /// <summary>A line-item setup (BILLING.LINEITEMSETUP) and its charge calculations.</summary>
    public interface ILineItemSetup : ILineItemSetupBase, IComponent
    {
        int LineItemSetupKey { get; set; }
        string Code { get; }
        string PrintText { get; }
        IEventHandler ValueFormula { get; }
        bool IncludeInBudgetedAmount { get; }
        RateChangeAlgorithm RateChangeAlgorithm { get; }
        LineItemSetupSrvBasedOption ServiceBasedTypeIndicator { get; }
        ILineItemSetup SettlementLineItemSetup { get; }
        bool IsBudgetBillingVariant { get; }
        IList BillTypeLineItemSetups { get; }
        Result CalculateAccountChargeAmount(IProcessUtility processUtility, DateTime serviceBeginDate, int accountKey, IAccount account, double amount, string formulaInput, ref CalculationDetailParameters calculationDetails, ref decimal chargeAmount);
        Result CalculateAccountChargeAmount(IProcessUtility processUtility, DateTime serviceBeginDate, int accountKey, IAccount account, double amount, string formulaInput, ref ArrayList calculationDetails, ref decimal chargeAmount);
        Result CalculateConsumptionChargeAmount(IProcessUtility processUtility, ref bool minimumChargeApplied, ref double usage, ref decimal chargeAmount, ref ArrayList calculationDetails);
        Result CalculatePercentageChargeAmount(IProcessUtility processUtility, ref bool minimumChargeApplied, ref double usage, ref decimal chargeAmount, ref ArrayList calculationDetails);
        Result CalculateQuantityChargeAmount(IProcessUtility processUtility, ref bool minimumChargeApplied, ref decimal chargeAmount, ref ArrayList calculationDetails);
        Result CalculateTradeWasteChargeAmount(IProcessUtility processUtility, ref bool minimumChargeApplied, ref double usage, ref decimal chargeAmount, ref ArrayList calculationDetails);
        bool IsLoaded { get; }
        Result Load();
        Result CalculateAccountChargeAmount(IProcessUtility processUtility, DateTime asOf, IAccount account, int quantity, string unit, ref ICalculationDetailCollection calculationDetails, ref decimal amount);
    }
}
