// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Result codes of the server.</summary>
    public static class StandardResultCode
    {
        public const long GeneralError = 1;
        public const long UnableToLoadComponent = 2;
        public const long ExceptionOccurred = 3;
    }
}
