// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>What created an account transaction (BILLING.ACCTTRAN.SOURCETYPE; the values of AccountTransactionSource).</summary>
    public enum SourceType
    {
        Penalty = 5
    }
}
