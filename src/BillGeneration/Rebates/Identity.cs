/*
 * Holds one rebate-eligible identity of an account contact: its keys, entitlement type and
 * percentage, entitlement dates, and the rebate period that IdentityList clips to the billing
 * period.
 */
namespace Welririx.Billing.BatchProcesses.BillGeneration.Rebates
{
    using Welririx.Core;
    using System;

    public class Identity
    {
        public int AccountContactKey { get; set; }

        public int IdentityKey { get; set; }

        public int ContactKey { get; set; }

        public IEntitlementType EntitlementTypeObject { get; set; }

        public decimal EntitlementPercentage { get; set; }

        public DateTime EffectiveDate { get; set; }

        public DateTime ExpireDate { get; set; }

        public DateTime RebatePeriodFrom { get; set; }

        public DateTime RebatePeriodTo { get; set; }
    }
}
