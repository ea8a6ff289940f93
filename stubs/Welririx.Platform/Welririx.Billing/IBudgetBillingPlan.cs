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
    /// <summary>A budget billing plan (BILLING.BUDGETBILLINGPLAN).</summary>
    public interface IBudgetBillingPlan : IComponent
    {
        int BudgetBillingPlanKey { get; set; }
        Result ReDistributeVarianceForCancelRebill(IBill reversedBill, IDictionary<int, decimal> varianceList);
        Result IsFullySettled(IBill reversedBill, out bool isFullySettled);
    }
}
