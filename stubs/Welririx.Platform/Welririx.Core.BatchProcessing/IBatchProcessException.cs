// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.BatchProcessing
{
    /// <summary>A user exception code set up for a process (CORE_BATCHPROCESSING.BATCHPROCESSEXCEPTION).</summary>
    public interface IBatchProcessException
    {
        int BatchProcessExceptionKey { get; }
        string Code { get; }
        string Description { get; }
        UserExceptionSeverityLevel SeverityLevel { get; }
    }
}
