// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data
{
    /// <summary>How a where-operative compares its column with its value.</summary>
    public enum ComparisonOperator
    {
        Equal,
        NotEquals,
        GreaterThan,
        GreaterThanEqual,
        LessThan,
        LessThanEqual,
        In,
        Is
    }
}
