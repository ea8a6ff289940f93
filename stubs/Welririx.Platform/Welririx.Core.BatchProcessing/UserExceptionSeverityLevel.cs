// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.BatchProcessing
{
    /// <summary>How serious a user exception is; Level1 stops the account.</summary>
    public enum UserExceptionSeverityLevel
    {
        None = 0,
        Level1 = 1,
        Level2 = 2,
        Level3 = 3
    }
}
