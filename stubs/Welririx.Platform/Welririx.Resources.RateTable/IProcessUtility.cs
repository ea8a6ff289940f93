// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.AccessControl;

namespace Welririx.Resources.RateTable
{
    /// <summary>The rating context a charge is priced in.</summary>
    public interface IProcessUtility
    {
        IAccessUser User { get; }
    }
}
