// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;

namespace Welririx.Billing
{
    /// <summary>A code of a code table (a resolution, reason, log type, area, billing cycle, account group, ...); blank for none.</summary>
    public class CodeReference
    {
        public string Code { get; set; } = string.Empty;
        public bool IsLoaded { get; private set; }

        /// <summary>A code stands for itself: loading marks it loaded.</summary>
        public Result Load()
        {
            IsLoaded = true;
            return Result.Success;
        }
    }
}
