/*
 * Runs formula event handlers for batch processes and converts their results. Handlers are loaded
 * by key on first use and cached in a per-thread dictionary, so repeated evaluations on one thread
 * reuse the same loaded handler until ResetCache clears that thread's cache. The condition and
 * date helpers build their arguments from an account and go through the private EvaluateFormula,
 * which chooses which arguments to pass. They then convert the returned object to a bool or a
 * DateTime. GetWarningResult separately turns the bill generation context's error flags into one
 * warning Result.
 */
using System;
using System.Collections.Generic;

using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.BillGeneration
{
	/// <summary>
	/// Contains methods which run formula events.
	/// methods that should be shared across multiple batch processes inside this .dll
	/// </summary>
	public class ProcessHelper
	{
		/// <summary>
		/// ThreadStatic gives each thread its own copy of this field, starting as null. The
		/// dictionary is therefore created lazily per thread and never shared between threads.
		/// </summary>
		[ThreadStatic()]
		static private Dictionary<int, IEventHandler> _eventHandlers;


		/// <summary>
		/// Returns an eventHandler with the given key. Each thread will have one instance of this dictionary.
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		static private IEventHandler GetDictionaryItem(int key, IAccessUser accessUser)
		{
			IEventHandler item = null;

			if (ProcessHelper._eventHandlers == null)
			{
				ProcessHelper._eventHandlers = new Dictionary<int, IEventHandler>();
			}

			// On a cache miss the handler is created under the given user, loaded by key, and
			// cached only if the load succeeds. A failed load throws ResultException and caches
			// nothing, so the next call for that key tries again. A cached handler keeps the user
			// it was first created with on that thread.
			if (!ProcessHelper._eventHandlers.ContainsKey(key))
			{
				item = ServerApplication.NewComponent<IEventHandler>(accessUser);
				item.HandlerKey = key;
				Result result = item.LoadByKey();

				if (result.HasFailed)
				{
					throw new ResultException(result);
				}

				ProcessHelper._eventHandlers.Add(key, item);
			}
			else
			{
				item = ProcessHelper._eventHandlers[key];
			}

			return item;
		}



        /// <summary>
        /// A key of 1 or less means no formula. Nothing is evaluated, the result stays Success and
        /// retValue is false. Otherwise the formula runs with the account as its only argument,
        /// because bill type 1 and the default start date are passed. Its value is turned into a
        /// string and then a boolean. A failed evaluation or a null value also gives false.
        /// </summary>
        public static Result EvaluateConditionFormula(int formulaHandlerKey, IAccount accountProxy, out bool retValue)
        {
            Result result = Result.Success;
            
            object formulaResult = null;
            if (formulaHandlerKey > 1)
            {
                result += EvaluateFormula(formulaHandlerKey, accountProxy.UserInfo, accountProxy, 1, ref formulaResult, NullDefault.DateTimeDefault);
            }

            if (result.IsSuccess && formulaResult != null)
            {
                retValue = Converter.StringToBoolean(Converter.CastToString(formulaResult));
            }
            else
            {
                retValue = false;
            }

            return result;
        }
        /// <summary>
        /// Chooses the event arguments in this order: the account and bill type key when that key
        /// is above 1; otherwise the account and start date when a start date is given; otherwise
        /// the account alone. Any failed invocation gets an extra error Result appended that
        /// carries the current stack trace.
        /// </summary>
        private static Result EvaluateFormula(int formulaHandlerKey, IAccessUser user, IAccount accountProxy, int billTypeKey, ref object retValue, DateTime startDate)
        {
            Result result = Result.Success;

            IEventHandler eventHandler = GetDictionaryItem(formulaHandlerKey, user);
            if(eventHandler != null)
            {
                if (billTypeKey > 1)
                {
                    result += ServerApplication.InvokeSpecificEvent(eventHandler, user, ref retValue, new object[] { accountProxy, billTypeKey });
                }
                else 
                {
                    // if we have a start date then pass it along rather than the bill type key
                    if (startDate != NullDefault.DateTimeDefault)
                    {
                        if (billTypeKey > 1)
                        {
                            result += ServerApplication.InvokeSpecificEvent(eventHandler, user, ref retValue, new object[] { accountProxy, billTypeKey });
                        }
                        else
                        {
                            result += ServerApplication.InvokeSpecificEvent(eventHandler, user, ref retValue, new object[] { accountProxy, startDate });
                        }
                    }
                    else
                    {
                        result += ServerApplication.InvokeSpecificEvent(eventHandler, user, ref retValue, new object[] { accountProxy });
                    }
                }

                if (!result.IsSuccess)
                {
                    result += new Result(typeof(ProcessHelper), 2519981, ResultSeverity.Error, "Unable to evaluate formula in EvaluateFormula(). StackTrace=" + Environment.StackTrace);
                }
            }
            else
            {
                result += new Result(typeof(ProcessHelper), 2519981, ResultSeverity.Error, "Event Handler does not exist. Unable to evaluate formula in EvaluateFormula(). StackTrace=" + Environment.StackTrace);
            }
    
            return result;
        }
		/// <summary>
		/// Passes the caller's parameters to the handler unchanged and in the given order, so that
		/// order must match what the formula reads.
		/// </summary>
		public static Result EvaluateFormula(int formulaHandlerKey, IAccessUser accessUser, ref object retValue, params object[] parameters)
		{
			Result result = Result.Success;

			IEventHandler eventHandler = GetDictionaryItem(formulaHandlerKey, accessUser);
			if(eventHandler != null)
			{
				result += ServerApplication.InvokeSpecificEvent(eventHandler, accessUser, ref retValue, parameters);
				if (!result.IsSuccess)
				{
					result += new Result(typeof(ProcessHelper), 2519981, ResultSeverity.Error, "Unable to evaluate formula in EvaluateFormula(). StackTrace=" + Environment.StackTrace);
				}
			}
			else
			{
				result += new Result(typeof(ProcessHelper), 2519981, ResultSeverity.Error, "Event Handler does not exist. Unable to evaluate formula in EvaluateFormula(). StackTrace=" + Environment.StackTrace);
			}

			return result;
		}


		/// <summary>
		/// Evaluates a formula with the given ID and sets the outputs.
		/// </summary>
		/// <param name="formulaHandlerKey"></param>
		/// <param name="accessUser"></param>
		/// <param name="accountKey"></param>
		/// <param name="accountContactKey"></param>
		/// <param name="retValue"> Out parameter of the return value from the formula. </param>
		/// <returns></returns>
		public static Result EvaluateFormula(int formulaHandlerKey, IAccessUser accessUser, int accountKey, int accountContactKey, ref object retValue)
		{
			Result result = Result.Success;

			IAccount account = ServerApplication.NewComponent<IAccount>(accessUser);
			IAccountContact accountContact = ServerApplication.NewComponent<IAccountContact>(accessUser);

			account.AccountKey = accountKey;
			result += account.LoadByKey();

			// Each step runs only when the result is successful and not NoDataFound. A missing
			// account therefore skips both the contact load and the formula, and a missing contact
			// skips the formula.
			if (result.IsSuccess && result != Result.NoDataFound)
			{
				accountContact.AccountContactKey = accountContactKey;
				result += accountContact.LoadByKey();
			}
            
			if (result.IsSuccess && result != Result.NoDataFound)
			{
				// The formula receives the loaded account and contact as its two arguments.
				result += EvaluateFormula(formulaHandlerKey, accessUser, ref retValue, new object[] { account, accountContact });
			}

			return result;
		}

        /// <summary>
        /// With a key of 1 or less no formula runs, and the date becomes startDate without its
        /// time, by round-tripping through the short date string. Otherwise the formula gets the
        /// account plus startDate, or the account alone when startDate is the default, and its
        /// value goes through Convert.ToDateTime. On failure or a null value, date keeps whatever
        /// value the caller passed in.
        /// </summary>
        public static Result EvaluateDateFormula(int formulaHandlerKey, DateTime startDate, IAccessUser user, IAccount accountProxy, ref DateTime date)
        {
            Result result = Result.Success;

            object formulaResult = null;
            if (formulaHandlerKey > 1)
            {
                result += EvaluateFormula(formulaHandlerKey, accountProxy.UserInfo, accountProxy, 1, ref formulaResult, startDate);
            }
            else
            {
                formulaResult = startDate.ToShortDateString();
            }

            if (result.IsSuccess && formulaResult != null)
            {
                date = Convert.ToDateTime(formulaResult);
            }

            return result;
        }
        /// <summary>
        /// Resets the cached formulae handlers.
        /// </summary>
        public static void ResetCache()
        {
            // Clears only the calling thread's cache, since the field is ThreadStatic. Handlers
            // cached on other threads remain.
            ProcessHelper._eventHandlers = null;
        }

        public static Result GetWarningResult()
        {
            Result result = Result.Success;

            // A system error takes precedence over any user exception level, so only one warning
            // is ever returned. For example, HasSystemError set together with level SingleAccount
            // yields the code 0 warning, not code 8. With no error and level None, or a level not
            // matched below, the result stays Success.
            if (BillGenerationContext.HasSystemError)
            {
                result = new Result(0, ResultSeverity.Warning, "At least one Account has encountered an error during processing.");
            }
            else if (BillGenerationContext.UserExceptionLevel != Core.BatchProcessing.UserExceptionSeverityLevel.None)
            {
                if (BillGenerationContext.UserExceptionLevel == Core.BatchProcessing.UserExceptionSeverityLevel.AllAccounts)
                {
                    result = new Result(7, ResultSeverity.Warning, "Posting has been halted due to a user defined exception.");
                }
                else if (BillGenerationContext.UserExceptionLevel == Core.BatchProcessing.UserExceptionSeverityLevel.SingleAccount)
                {
                    result = new Result(8, ResultSeverity.Warning, "At least one Account did not bill due to a user defined exception.");
                }
                else if (BillGenerationContext.UserExceptionLevel == Core.BatchProcessing.UserExceptionSeverityLevel.SingleLineItem)
                {
                    result = new Result(9, ResultSeverity.Warning, "At least one Line Item did not bill due to a user defined exception.");
                }
                else if (BillGenerationContext.UserExceptionLevel == Core.BatchProcessing.UserExceptionSeverityLevel.Printing)
                {
                    result = new Result(10, ResultSeverity.Warning, "At least one Account did not output due to a user defined exception.");
                }
            }

            return result;
        }


    }
}
