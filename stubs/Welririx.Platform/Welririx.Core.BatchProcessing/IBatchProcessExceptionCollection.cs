// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Core.BatchProcessing
{
    /// <summary>The user-defined exceptions of a process.</summary>
    public interface IBatchProcessExceptionCollection : IEnumerable<IBatchProcessException>
    {
        int Count { get; }
        Result LoadUserExceptionCodesForProcess(int billTypeKey, UserExceptionProcessType processType, DateTime effectiveDate, UserExceptionSeverityLevel[] severityLevels);
    }
}
