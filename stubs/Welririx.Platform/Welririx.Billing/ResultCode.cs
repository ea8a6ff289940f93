// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Result codes of the billing components.</summary>
    public static class ResultCode
    {
        public const long GenericHasException = 2519999;
        public const long ProrateCriteriaFailed = 2519901;
    }
}
