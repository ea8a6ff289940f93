// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.BatchProcessing
{
    /// <summary>One user-defined exception rule (CORE_BATCHPROCESSING.BATCHPROCESSEXCEPTION).</summary>
    public class BatchProcessException : IBatchProcessException
    {
        public int BatchProcessExceptionKey { get; set; }
        public UserExceptionSeverityLevel SeverityLevel { get; set; }
    }
}
