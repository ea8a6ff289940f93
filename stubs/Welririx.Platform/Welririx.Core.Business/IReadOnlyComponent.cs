// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Data;

namespace Welririx.Core.Business
{
    /// <summary>A component that can be loaded and tells its provider.</summary>
    public interface IReadOnlyComponent
    {
        CDBProvider GetProvider();
        Result Load();
    }
}
