// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>A line-item rate row (BILLING.LINEITEMRATE); names the table for the SQL builders.</summary>
    public interface ILineItemRate
    {

    }
}
