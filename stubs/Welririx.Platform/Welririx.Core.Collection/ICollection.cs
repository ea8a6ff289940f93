// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections;

namespace Welririx.Core.Collection
{
    /// <summary>A batch of items.</summary>
    public interface ICollection : IEnumerable
    {
        int Count { get; }
    }
}
