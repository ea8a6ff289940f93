// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A budget billing plan (BILLING.BUDGETBILLINGPLAN) as a bill refers to it. Redistributing or
    /// checking a reversed bill's settlement (cancel and rebill) is not part of the stand-in.
    /// </summary>
    public class BudgetBillingPlan : Component, IBudgetBillingPlan
    {
        private const string NoCancelRebill = "Settlements of reversed bills are not part of the stand-in";

        public BudgetBillingPlan(IAccessUser user) : base(user)
        {
        }

        public int BudgetBillingPlanKey { get; set; }

        public Result ReDistributeVarianceForCancelRebill(IBill reversedBill, IDictionary<int, decimal> varianceList)
        {
            throw new NotSupportedException(NoCancelRebill);
        }

        public Result IsFullySettled(IBill reversedBill, out bool isFullySettled)
        {
            throw new NotSupportedException(NoCancelRebill);
        }
    }
}
