// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.AccessControl;

namespace Welririx.Resources.RateTable
{
    /// <summary>The rating context of a user.</summary>
    public class ProcessUtility : IProcessUtility
    {
        public ProcessUtility(IAccessUser user)
        {
            User = user;
        }

        public IAccessUser User { get; private set; }
    }
}
