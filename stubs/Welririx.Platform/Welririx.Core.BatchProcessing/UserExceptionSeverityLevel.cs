// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.BatchProcessing
{
    /// <summary>How a user exception acts on the item it is raised for (stored as a number); Level1 stops the account.</summary>
    public enum UserExceptionSeverityLevel
    {
        None = 0,
        Simple = 1,
        Level1 = 1,
        Level2 = 2,
        Level3 = 3
    }
}
