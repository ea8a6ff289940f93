// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core
{
    /// <summary>How bad a result is; everything above Warning is a failure.</summary>
    public enum ResultSeverity
    {
        Success = 0,
        Information = 1,
        NoDataFound = 2,
        Warning = 3,
        Retry = 4,
        Failure = 5,
        Error = 6,
        Exception = 7,
        Severe = 8,
        SevereError = 8,
        Critical = 9,
        FatalError = 10,
        Fatality = 10
    }
}
