// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>The type of an account or deposit transaction (TRANSACTIONTYPE), stored as its number.</summary>
    public enum TransactionType
    {
        Charge = 1,
        Adjustment = 2,
        Rebate = 3,
        Tax = 4,
        Payment = 5,
        PaymentAdjustment = 10
    }
}
