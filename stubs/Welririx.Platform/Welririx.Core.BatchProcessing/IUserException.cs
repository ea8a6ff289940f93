// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core.Business;

namespace Welririx.Core.BatchProcessing
{
    /// <summary>Evaluates an account against the user exception codes of a process.</summary>
    public interface IUserException : IComponent
    {
        UserExceptionProcessType CurrentProcessType { get; set; }
        bool IsEvaluatedException { get; }
        UserExceptionSeverityLevel IsEvaluatedSeverityLevel { get; }
        bool IsRateTableMinCharge { get; set; }
        bool IsTradeWasteDynException { get; set; }
        IBatchProcessException CurrentBatchProcessException { get; }
        Result EvaluateException(ref IBatchProcessExceptionCollection exceptions, IAccount account, IAccountDirectDebit accountDirectDebit);
        Result EvaluateException(ref IBatchProcessExceptionCollection exceptions, IAccount account, IAccountTransaction transaction);
        Result EvaluateException(ref IBatchProcessExceptionCollection exceptions, IAccount account, IBill bill);
        Result EvaluateException(ref IBatchProcessExceptionCollection exceptions, IAccount account, IBill bill, ILineItem lineItem);
        string GetPopulatedExceptionInsertQuery(IBatchProcessException exception, int runKey, int accountKey);
        string GetPopulatedExceptionInsertQuery(IBatchProcessException exception, int runKey, int accountKey, int lineItemSetupKey);
    }
}
