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
    /// <summary>A line item of a bill (BILLING.LINEITEM).</summary>
    public interface ILineItem : IComponent
    {
        long LineItemKey { get; set; }
        ILineItemSetup LineItemSetup { get; }
        int PrincipalPayOrder { get; set; }
        int PenaltyPayOrder { get; set; }
        int PrintOrder { get; set; }
        string PrintText { get; set; }
        decimal LineItemAmount { get; set; }
        bool IsPaid { get; set; }
        double LineItemUnits { get; set; }
        double BillableUsage { get; set; }
        IBill Bill { get; set; }
        string AddedBy { get; set; }
        IAccountService AccountService { get; }
        decimal ActualAmount { get; set; }
        bool IsVariant { get; set; }
        bool IsIncludedInBudgetedAmount { get; set; }
        Result LoadByKey();
        Result SetPaidStatusFlagAndValidateDebts(bool isPaid);
        Result ValidatePaidStatusFlag();
    }
}
