// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core
{
    /// <summary>Result codes of the batch processes.</summary>
    public enum BatchProcessResultsCodes
    {
        NonAuthorizedException = 1810001
    }
}
