// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.BatchProcessing
{
    /// <summary>How a user exception acts on the item it is raised for (stored as a number).</summary>
    public enum UserExceptionSeverityLevel
    {
        None = 0,
        Simple = 1
    }
}
