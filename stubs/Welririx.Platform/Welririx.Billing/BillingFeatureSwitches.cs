// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Feature switches of the billing server (BILLING.FEATURESWITCH, by name).</summary>
    public enum BillingFeatureSwitches
    {
        BudgetBilling = 1,
        CalculateAmountHistoricalBillAdjustment = 2,
        ENHANCED_METERED_USAGE_ANALYSIS = 3,
        LATE_PAYMENT_PENALTY_DISCOUNT = 4,
        MUTLIPLE_BILL_RUN_DD_EXTRACT = 5,
        PaymentsByArrangements = 6,
        RebateGeneration = 7,
        Spc4Specific = 8
    }
}
