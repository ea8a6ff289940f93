// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core.AccessControl;

namespace Welririx.Core.BatchProcessing
{
    /// <summary>
    /// Evaluates user-defined exceptions. Their conditions are formulas of the server, which the
    /// stand-in does not hold, so a rule cannot be evaluated here.
    /// </summary>
    public class UserException : IUserException
    {
        private const string NoFormulas = "User-defined exception formulas are not part of the stand-in";

        public UserException(IAccessUser user)
        {
        }

        public UserExceptionProcessType CurrentProcessType { get; set; }
        public bool IsEvaluatedException { get; private set; }
        public UserExceptionSeverityLevel IsEvaluatedSeverityLevel { get; private set; }
        public bool IsRateTableMinCharge { get; set; }
        public bool IsTradeWasteDynException { get; set; }
        public IBatchProcessException CurrentBatchProcessException { get; private set; }

        public Result EvaluateException(ref IBatchProcessExceptionCollection exceptions, IAccount account, IBill bill)
        {
            return new Result(this, 1, ResultSeverity.Error, NoFormulas);
        }

        public Result EvaluateException(ref IBatchProcessExceptionCollection exceptions, IAccount account, IBill bill, ILineItem lineItem)
        {
            return new Result(this, 1, ResultSeverity.Error, NoFormulas);
        }

        public string GetPopulatedExceptionInsertQuery(IBatchProcessException exception, int runKey, int accountKey)
        {
            throw new System.NotSupportedException(NoFormulas);
        }

        public string GetPopulatedExceptionInsertQuery(IBatchProcessException exception, int runKey, int accountKey, int lineItemSetupKey)
        {
            throw new System.NotSupportedException(NoFormulas);
        }
    }
}
