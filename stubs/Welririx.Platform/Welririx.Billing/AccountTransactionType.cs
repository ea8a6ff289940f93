// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>The transaction type a penalty run posts its charges with (the values of TransactionType).</summary>
    public enum AccountTransactionType
    {
        BillAdjustment = 3
    }
}
