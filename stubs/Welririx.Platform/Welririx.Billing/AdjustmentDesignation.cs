// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>The designator a penalty run posts its charges with (the values of TransactionDesignator).</summary>
    public enum AdjustmentDesignation
    {
        PenaltyCharge = 8,
        InterestCharge = 9
    }
}
