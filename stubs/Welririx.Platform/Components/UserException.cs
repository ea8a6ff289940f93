// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchProcessing;

namespace Welririx.Platform.Components
{
    /// <summary>
    /// Evaluates an account against user exception codes: the first code (by key) that is set on
    /// the account (CORE_BATCHPROCESSING.ACCOUNTEXCEPTION) is raised.
    /// </summary>
    public class UserException : Component, IUserException
    {
        public UserException(IAccessUser user) : base(user)
        {
        }

        public UserExceptionProcessType CurrentProcessType { get; set; }
        public bool IsEvaluatedException { get; private set; }
        public UserExceptionSeverityLevel IsEvaluatedSeverityLevel { get; private set; }
        public IBatchProcessException CurrentBatchProcessException { get; private set; }
        public bool IsRateTableMinCharge { get; set; }
        public bool IsTradeWasteDynException { get; set; }

        public Result EvaluateException(ref IBatchProcessExceptionCollection exceptions, IAccount account, IAccountDirectDebit accountDirectDebit)
        {
            return Evaluate(exceptions, account, null);
        }

        public Result EvaluateException(ref IBatchProcessExceptionCollection exceptions, IAccount account, IAccountTransaction transaction)
        {
            return Evaluate(exceptions, account, transaction.Amount);
        }

        public Result EvaluateException(ref IBatchProcessExceptionCollection exceptions, IAccount account, IBill bill)
        {
            return Evaluate(exceptions, account, bill.PrincipalLineItemsAmount);
        }

        public Result EvaluateException(ref IBatchProcessExceptionCollection exceptions, IAccount account, IBill bill, ILineItem lineItem)
        {
            return Evaluate(exceptions, account, lineItem.LineItemAmount);
        }

        /// <summary>The first code assigned to the account, or whose maximum the amount is above, is raised.</summary>
        private Result Evaluate(IBatchProcessExceptionCollection exceptions, IAccount account, decimal? amount)
        {
            IsEvaluatedException = false;
            IsEvaluatedSeverityLevel = UserExceptionSeverityLevel.None;
            CurrentBatchProcessException = null;
            try
            {
                foreach (var exception in exceptions)
                {
                    var maximum = ((BatchProcessException)exception).MaxAmount;
                    if ((amount.HasValue && maximum.HasValue && amount.Value > maximum.Value)
                        || Converter.CastToInt(Scalar("SELECT COUNT(*) FROM CORE_BATCHPROCESSING.ACCOUNTEXCEPTION WHERE ACCOUNTKEY = @Account AND BATCHPROCESSEXCEPTIONKEY = @Key",
                            P("Account", account.AccountKey), P("Key", exception.BatchProcessExceptionKey))) > 0)
                    {
                        IsEvaluatedException = true;
                        IsEvaluatedSeverityLevel = exception.SeverityLevel;
                        CurrentBatchProcessException = exception;
                        break;
                    }
                }
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "User exceptions of account " + account.AccountKey + " not evaluated", e);
            }
        }

        /// <summary>
        /// The statement that stores the raised exception for the run and account, with the code's
        /// severity level; the caller gives no error code or schedule key, so those stay empty.
        /// </summary>
        public string GetPopulatedExceptionInsertQuery(IBatchProcessException exception, int runKey, int accountKey)
        {
            return "INSERT INTO CORE_BATCHPROCESSING.USEREXCEPTION (ACCOUNTKEY, RUNKEY, PROCESSTYPE, BATCHPROCESSEXCEPTIONKEY, SOURCE, SEVERITY, DESCRIPTION, ADDBY, ADDDTTM) VALUES ("
                + accountKey + ", " + runKey + ", " + (int)CurrentProcessType + ", " + exception.BatchProcessExceptionKey + ", 'UserException', "
                + (int)exception.SeverityLevel + ", '" + (exception.Code + " " + exception.Description).Replace("'", "''") + "', '"
                + (UserInfo.UserName ?? "").Replace("'", "''") + "', SYSDATE)";
        }

        /// <summary>The statement that stores the raised exception for the run, account and line-item setup.</summary>
        public string GetPopulatedExceptionInsertQuery(IBatchProcessException exception, int runKey, int accountKey, int lineItemSetupKey)
        {
            return GetPopulatedExceptionInsertQuery(exception, runKey, accountKey).Replace("'UserException'", "'UserException " + lineItemSetupKey + "'");
        }
    }
}
