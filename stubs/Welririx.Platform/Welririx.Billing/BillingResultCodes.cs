// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>Result codes of the billing components.</summary>
    public enum BillingResultCodes
    {
        ApprovalAmountExceedsMax = 1810101,
        ApprovalLinkCollectionNotNull = 1810102
    }
}
