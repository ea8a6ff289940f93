// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core
{
    /// <summary>System-wide settings of the server.</summary>
    public class SysConfig
    {
        public int MaxBatchUpdateLimit { get; set; } = 1000;
    }
}
