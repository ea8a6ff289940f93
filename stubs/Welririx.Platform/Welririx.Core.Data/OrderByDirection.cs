// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Core.Data
{
    /// <summary>Sort direction.</summary>
    public enum OrderByDirection
    {
        Ascending = 0,
        Descending = 1
    }
}
