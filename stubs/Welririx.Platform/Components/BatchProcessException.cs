// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.BatchProcessing;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// A user exception code (CORE_BATCHPROCESSING.BATCHPROCESSEXCEPTION): raised for the accounts
    /// it is assigned to (CORE_BATCHPROCESSING.ACCOUNTEXCEPTION), and, with a maximum amount, for a
    /// transaction above it.
    /// </summary>
    public class BatchProcessException : IBatchProcessException
    {
        public BatchProcessException(int key, string code, string description, UserExceptionSeverityLevel severityLevel)
        {
            BatchProcessExceptionKey = key;
            Code = code;
            Description = description;
            SeverityLevel = severityLevel;
        }

        public int BatchProcessExceptionKey { get; private set; }
        public string Code { get; private set; }
        public string Description { get; private set; }
        public UserExceptionSeverityLevel SeverityLevel { get; private set; }

        /// <summary>Where set, the code is also raised by a transaction above this amount.</summary>
        public decimal? MaxAmount { get; set; }
    }
}
