// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core.Business;

namespace Welririx.Core.BatchProcessing
{
    /// <summary>Evaluates a transaction against the user exception codes of a process.</summary>
    public interface IUserException : IComponent
    {
        UserExceptionProcessType CurrentProcessType { get; set; }
        bool IsEvaluatedException { get; }
        UserExceptionSeverityLevel IsEvaluatedSeverityLevel { get; }

        /// <summary>The exception code that matched (its key), or 0.</summary>
        int CurrentBatchProcessException { get; }

        Result EvaluateException(ref IBatchProcessExceptionCollection exceptionCodes, IAccount account, IAccountTransaction transaction);

        /// <summary>The statement that records the matched exception for the run and account.</summary>
        string GetPopulatedExceptionInsertQuery(int batchProcessException, int runKey, int accountKey);
    }
}
