// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Status of a budget billing plan, stored as one character (A, C, I).</summary>
    public enum BudgetBillingPlanStatus
    {
        Active = 65,
        Canceled = 67,
        DEFAULT = 73
    }
}
