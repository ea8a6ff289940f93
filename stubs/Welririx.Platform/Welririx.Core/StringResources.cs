// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core
{
    /// <summary>
    /// The server's localised strings. The stand-in ships no resource files: a lookup leaves the
    /// caller's value as it is (callers then use their own text).
    /// </summary>
    public class StringResources
    {
        public Result LoadStringFromResourceFile(ref string value, string key, string resourceSet)
        {
            return Result.Success;
        }
    }
}
