// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data
{
    /// <summary>How a column is compared with a list of values.</summary>
    public enum ArrayComparisonOperator
    {
        In,
        NotIn
    }
}
