// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Whether a bill type gives an early-payment discount or a deferred penalty.</summary>
    public enum DiscountPenaltyType
    {
        None = 0,
        Discount = 1,
        Penalty = 2,
        AccountProperty = 3
    }
}
