// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>The line item setup type a transaction belongs to (the values of LineItemSetupTypeIndicator).</summary>
    public enum TransactionTypeIndicator
    {
        Penalty = 8
    }
}
