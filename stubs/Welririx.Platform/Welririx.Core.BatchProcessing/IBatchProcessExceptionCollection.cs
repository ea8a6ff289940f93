// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using Welririx.Core.Business;

namespace Welririx.Core.BatchProcessing
{
    /// <summary>The user exception codes in force for a process and bill type.</summary>
    public interface IBatchProcessExceptionCollection : IComponent, IEnumerable<IBatchProcessException>
    {
        int Count { get; }
        Result LoadUserExceptionCodesForProcess(int billTypeKey, UserExceptionProcessType processType, DateTime asOf);
        Result LoadUserExceptionCodesForProcess(int billTypeKey, UserExceptionProcessType processType, DateTime asOf, UserExceptionSeverityLevel[] severityLevels);
    }
}
