/*
 * Carries one identity's rebate state within a rebate group. It holds the values RebateGroup fills
 * in (percentage or flat amount, prior fiscal-year totals, prorated and annual maximums),
 * alongside fields for calculated amounts and options.
 */
namespace Welririx.Billing.BatchProcesses.BillGeneration.Rebates
{
    public class RebateGroupIdentity
    {
        public string RebateGroupIdentityKey { get; set; }

        public string RebateGroup { get; set; }

        public int IdentityKey { get; set; }

        public decimal RebatePercentage { get; set; }

        public decimal RebateAmount { get; set; }

        public decimal RollOverAmount { get; set; }

        /// <summary>
        /// The annual maximum scaled by the inclusive days of the rebate period over 365.
        /// </summary>
        public decimal ProRateMaximum { get; set; }

        public decimal CalculatedRebateAmount { get; set; }

        public decimal CalculatedRolloverAmount { get; set; }

        public decimal FlatRebateAmount { get; set; }

        public decimal AnnualMaximumAmount { get; set; }

        public decimal FiscalYearRebateAmount { get; set; }

        public bool UseProrateMethod { get; set; }

        public bool DoNotExceedAnnualMax { get; set; }
    }
}
