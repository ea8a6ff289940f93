// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>What an account or deposit transaction is for, stored as its number.</summary>
    public enum TransactionDesignator
    {
    }
}
