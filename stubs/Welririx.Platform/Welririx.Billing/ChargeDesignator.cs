// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>The charge designators of account transactions (the values of TransactionDesignator).</summary>
    public enum ChargeDesignator
    {
        Principal = 1,
        Account = 4,
        Surcharge = 5,
        Penalty = 8,
        PenaltyInterest = 9
    }
}
