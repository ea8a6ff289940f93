// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>What an account transaction is for (BILLING.ACCTTRAN.TRANSACTIONDESIGNATOR, stored as its number).</summary>
    public enum TransactionDesignator
    {
        OneoffCharge = 0,
        Principal = 1,
        Fee = 2,
        Adjustment = 3,
        Penalty = 4,
        Deposit = 5,
        PenaltyCharge = 8,
        InterestCharge = 9,
        DelinquencyOneOffPenalty = 10
    }
}
