// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Type of an account transaction (ACCTTRAN.TRANSACTIONTYPE).</summary>
    public enum TransactionType
    {
        Charge = 1,
        Adjustment = 2,
        Rebate = 3,
        Tax = 4,
        Payment = 5
    }
}
