// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.AccessControl
{
    /// <summary>The name of a user.</summary>
    public interface IAccessUserBase
    {
        string UserName { get; }
    }
}
