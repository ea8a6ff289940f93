// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Core.BatchProcessing
{
    /// <summary>One user-defined exception of a process.</summary>
    public interface IBatchProcessException
    {

    }
}
