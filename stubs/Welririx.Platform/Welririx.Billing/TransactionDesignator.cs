// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>What an account transaction is for (BILLING.ACCTTRAN.TRANSACTIONDESIGNATOR).</summary>
    public enum TransactionDesignator
    {
        OneoffCharge = 0,
        Principal = 1,
        DelinquencyOneOffPenalty = 2,
        PenaltyCharge = 8,
        InterestCharge = 9
    }
}
