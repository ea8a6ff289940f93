// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Designator of an account transaction (ACCTTRAN.TRANSACTIONDESIGNATOR).</summary>
    public enum TransactionDesignator
    {
        Principal = 1,
        Fee = 2,
        Adjustment = 3,
        Penalty = 4,
        Deposit = 5
    }
}
