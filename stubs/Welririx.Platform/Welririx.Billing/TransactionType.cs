// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>The type of an account or deposit transaction (TRANSACTIONTYPE), stored as its number.</summary>
    public enum TransactionType
    {
        Adjustment = 2,
        Charge = 3,
        Tax = 4,
        Rebate = 6,
        Payment = 9,
        PaymentAdjustment = 10
    }
}
