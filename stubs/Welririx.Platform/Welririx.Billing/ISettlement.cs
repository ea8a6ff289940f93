// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>A budget-billing settlement.</summary>
    public interface ISettlement : IComponent
    {
        int SettlementKey { get; set; }
        DateTime SettlementDate { get; set; }
        Result SetSchedule(int budgetBillingPlanKey, bool settleOnLastBill, IBill bill, SettlementType settlementType);
    }
}
