// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core.Business;

namespace Welririx.Core.BatchProcessing
{
    /// <summary>The user exception codes set up for a bill type and process (CORE_BATCHPROCESSING.BATCHPROCESSEXCEPTION).</summary>
    public interface IBatchProcessExceptionCollection : IComponent
    {
        int Count { get; }
        Result LoadUserExceptionCodesForProcess(int billTypeKey, UserExceptionProcessType processType, DateTime effectiveDate);
    }
}
