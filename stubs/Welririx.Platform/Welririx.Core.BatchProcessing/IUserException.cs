// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Billing;

namespace Welririx.Core.BatchProcessing
{
    /// <summary>Evaluates the user-defined exceptions of a process.</summary>
    public interface IUserException
    {
        UserExceptionProcessType CurrentProcessType { get; set; }
        bool IsEvaluatedException { get; }
        UserExceptionSeverityLevel IsEvaluatedSeverityLevel { get; }
        bool IsRateTableMinCharge { get; set; }
        bool IsTradeWasteDynException { get; set; }
        IBatchProcessException CurrentBatchProcessException { get; }
        Result EvaluateException(ref IBatchProcessExceptionCollection exceptions, IAccount account, IBill bill);
        Result EvaluateException(ref IBatchProcessExceptionCollection exceptions, IAccount account, IBill bill, ILineItem lineItem);
        string GetPopulatedExceptionInsertQuery(IBatchProcessException exception, int runKey, int accountKey);
        string GetPopulatedExceptionInsertQuery(IBatchProcessException exception, int runKey, int accountKey, int lineItemSetupKey);
    }
}
