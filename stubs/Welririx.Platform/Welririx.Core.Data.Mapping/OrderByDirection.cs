// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data.Mapping
{
    /// <summary>The direction of an order-by operative.</summary>
    public enum OrderByDirection
    {
        Ascending,
        Descending
    }
}
