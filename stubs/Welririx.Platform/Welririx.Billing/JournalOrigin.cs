// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>
    /// Where a journal comes from, stored as one character: 'A' an account transaction, 'D' a
    /// deposit transaction. The journal task names them Credit and Deposit, the generator
    /// AccountTransaction and DepositTransaction: each pair is one value.
    /// </summary>
    public enum JournalOrigin
    {
        AccountTransaction = 'A',
        Credit = 'A',
        DepositTransaction = 'D',
        Deposit = 'D'
    }
}
