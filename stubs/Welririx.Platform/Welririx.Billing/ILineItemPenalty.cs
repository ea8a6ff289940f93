// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>A penalty charged on a line item by a penalty run (BILLING.LINEITEMPENALTY).</summary>
    public interface ILineItemPenalty
    {
    }
}
