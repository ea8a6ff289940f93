// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>What an account transaction stands for.</summary>
    public enum TransactionDesignator
    {
        OneoffCharge = 0,
        DelinquencyOneOffPenalty = 1
    }
}
