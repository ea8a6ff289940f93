using System;
using Welririx.Core;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Business;
using Welririx.Billing.BatchProcesses.BillGeneration.LineItems;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Common
{
    /// <summary>
    /// Class that wraps the user exception in the BillType context
    /// </summary>
    public class BillTypeUserException
    {
        private readonly BillType _billType;
        private IUserException _userException;
        private IBatchProcessExceptionCollection _processExceptionCollection;
        private IBatchProcessExceptionCollection _processLIExceptionCollection;
        private string _exceptionInsertQuery;

        /// <summary>
        /// Bill type that evaluates exception
        /// </summary>
        public BillType BillType
        {
            get { return _billType; }
        }

        /// <summary>
        /// Component that evaluates the Billing Exception
        /// </summary>
        public IUserException UserException
        {
            get { return _userException; }
        }

        /// <summary>
        /// Collection of <see cref="IBatchProcessException"/> that specifies comparison criteria for user exception.  
        /// </summary>
        public IBatchProcessExceptionCollection ProcessExceptionCollection
        {
            get { return _processExceptionCollection; }
        }

        /// <summary>
        /// Collection of <see cref="IBatchProcessException"/> that specifies comparison criteria for user exception.  
        /// </summary>
        public IBatchProcessExceptionCollection ProcessLIExceptionCollection
        {
            get { return _processLIExceptionCollection; }
        }

        /// <summary>
        /// Flag that specifies if bill is has user exception 
        /// </summary>
        public bool IsUserException { get; set; }

        /// <summary>
        /// is trade waste dynamic exception
        /// </summary>
        public bool IsTradeWasteDynException { get; set; }

        /// <summary>
        /// Flag that specifies if line item is has exception 
        /// </summary>
        public bool IsLineItemException { get; set; }

        /// <summary>
        /// Exception insert query. 
        /// This query will be used by billType to insert value into hbdexception table
        /// after billType.executequery is called. 
        /// </summary>
        public string ExceptionInsertQuery
        {
            get { return _exceptionInsertQuery; }
        }

        /// <summary>
        /// The value gets appended in exception statement string 
        /// (In Bill Acc the value is appended to BCEExceptionStatement string)
        /// </summary>
        public string ExceptionReason { get; set; }

        /// <summary>
        /// Creates the user exception wrapper for the given bill type
        /// </summary>
        /// <param name="billType">Bill type that evaluates exception</param>
        public BillTypeUserException(BillType billType)
        {
            // This is the default reason text until a caller replaces it.
            ExceptionReason = "Check Exceptions tab in Bill Run Info-viewer.";
            _billType = billType;
            // The collections are read once, when the wrapper is built. A collection the bill type
            // assigns later is not seen here.
            _processExceptionCollection = billType.ProcessExceptionCollection;
            _processLIExceptionCollection = billType.ProcessLIExceptionCollection;
        }

        /// <summary>
        /// Initialize User exception
        /// </summary>
        public Result InitializeException()
        {
            Result result = Result.Success;

            // The component is created once and reused for every bill this wrapper evaluates.
            if (_userException == null)
            {
                _userException = ServerApplication.NewComponent("Welririx.Core.BatchProcessing.UserException", _billType.ClonedBillRun.UserInfo) as IUserException;

                if (_userException != null)
                    _userException.CurrentProcessType = UserExceptionProcessType.BillGeneration;
                else
                {
                    result += new Result(
                        this,
                        2519980L,
                        ResultSeverity.Error,
                        string.Format("Unable to Load Component UserException in BRUtilityBill:EvaluateException(). "));
                }
            }

            return result;
        }

        /// <summary>
        /// Evaluates user exception and populates the exception insert query
        /// </summary>
        public Result EvaluateException(Bill bill, bool minChargeApplied, bool evaluateLineItemException, BaseLineItem bglineitem)
        {
            Result result = Result.Success;
            IBatchProcessExceptionCollection batchException = PopulateUserExceptionCollection(evaluateLineItemException);

            // An empty collection for the chosen scope skips evaluation entirely. No flag, query
            // or severity is changed.
            if (batchException != null && batchException.Count > NullDefault.IntDefault)
            {
                IAccount account = bill.Account.GetAccountProxy();
                // This is set on the shared component before every evaluation, so a previous
                // bill's value never carries over.
                UserException.IsRateTableMinCharge = minChargeApplied;

                if (bglineitem != null)
                {
                    // Convert.ChangeType throws InvalidCastException if the line item cannot be
                    // converted to ILineItem.
                    ILineItem lineitem = (ILineItem)Convert.ChangeType(bglineitem, typeof(ILineItem));
                    // The evaluator works with the line's owning bill as an IBill, so that bill
                    // gets its line items filled in the same way.
                    lineitem.Bill = ConvertBilltoIBill(bglineitem.Bill);

                    // The dynamic flag is passed on only for dynamic trade waste rates. Otherwise
                    // the component keeps whatever value it last held.
                    if (lineitem.AccountService.ServiceOptions.TradeWasteRate == TradeWasteRate.Dynamic)
                        UserException.IsTradeWasteDynException = IsTradeWasteDynException;

                    result += UserException.EvaluateException(ref batchException, account, lineitem.Bill, lineitem);
                }
                else
                {
                    // The bill-level evaluation receives no line item.
                    result += UserException.EvaluateException(ref batchException, account, ConvertBilltoIBill(bill));
                }

                // The result is only processed when the evaluation succeeded and reported a match.
                if (result.IsSuccess && UserException.IsEvaluatedException)
                {
                    result += ProcessEvaluateUserException(bill, evaluateLineItemException, bglineitem);
                }
            }

            return result;
        }

        /// <summary>
        /// converts bill to ibill type
        /// </summary>
        private IBill ConvertBilltoIBill(Bill bgBill)
        {
            IBill ibill = (IBill)Convert.ChangeType(bgBill, typeof(IBill));

            // Line items are copied only when the IBill list is empty, so converting the same bill
            // twice does not add duplicates.
            if (ibill.LineItems.Count.Equals(0) && bgBill.LineItemList.Count > 0)
            {
                ILineItem iLineItem;
                foreach (BaseLineItem item in bgBill.LineItemList)
                {
                    iLineItem = (ILineItem)Convert.ChangeType(item, typeof(ILineItem));

                    ibill.LineItems.Add(iLineItem);
                }
            }

            return ibill;
        }

        /// <summary>
        /// Populate or assign exception collection
        /// </summary>
        private IBatchProcessExceptionCollection PopulateUserExceptionCollection(bool evaluateLineItemException)
        {
            // True selects the line item exception rules, and false selects the bill rules.
            if (evaluateLineItemException)
            {
                return _processLIExceptionCollection;
            }
            else
            {
                return _processExceptionCollection;
            }
        }

        /// <summary>
        /// Process result of user exception evaluation
        /// </summary>
        private Result ProcessEvaluateUserException(Bill bill, bool evaluateLineItemException, BaseLineItem lineitem)
        {
            Result result = Result.Success;

            // LineItemStop is the only level recorded against a line item setup key. It reads
            // lineitem, so that level must only come from an evaluation that was given a line
            // item.
            if (UserException.IsEvaluatedSeverityLevel == UserExceptionSeverityLevel.LineItemStop)
            {
                // The insert query is only built here and is overwritten on each match. When
                // nothing matches, the query from an earlier bill or line stays in place.
                _exceptionInsertQuery = UserException.GetPopulatedExceptionInsertQuery(UserException.CurrentBatchProcessException, _billType.ClonedBillRun.BillRunKey, bill.Account.AccountKey, lineitem.LineItemSetupKey);
            }
            else
            {
                _exceptionInsertQuery = UserException.GetPopulatedExceptionInsertQuery(UserException.CurrentBatchProcessException, _billType.ClonedBillRun.BillRunKey, bill.Account.AccountKey);
            }

            // A line item match is kept on this wrapper. A bill match is stored on the bill
            // itself, so neither overwrites the other.
            if (evaluateLineItemException)
            {
                IsLineItemException = UserException.IsEvaluatedException;
            }
            else
            {
                bill.IsUserException = UserException.IsEvaluatedException;
            }

            result += ProcessSeverityLevel();

            return result;
        }

        /// <summary>
        /// Process result of severity level
        /// </summary>
        private Result ProcessSeverityLevel()
        {
            Result result = Result.Success;

            if (UserException.IsEvaluatedSeverityLevel == UserExceptionSeverityLevel.BillRunStop)
            {
                // Posting is stopped here whatever the run-wide level below ends up as, so one
                // BillRunStop match is enough to block posting for the whole run.
                _billType.ClonedBillRun.IsAbortPosting = true;
            }

            // The run-wide level only moves upward. From None or Information it takes whatever
            // this evaluation returned. Above that, BillRunStop always wins, Warning replaces
            // LineItemStop, and an existing Warning or BillRunStop is kept.
            switch (BillGenerationContext.UserExceptionLevel)
            {
                case UserExceptionSeverityLevel.None:
                case UserExceptionSeverityLevel.Information:
                    BillGenerationContext.UserExceptionLevel = UserException.IsEvaluatedSeverityLevel;
                    break;

                default:
                    if (UserException.IsEvaluatedSeverityLevel == UserExceptionSeverityLevel.BillRunStop)
                    {
                        BillGenerationContext.UserExceptionLevel = UserException.IsEvaluatedSeverityLevel;
                    }
                    else if (BillGenerationContext.UserExceptionLevel != UserExceptionSeverityLevel.BillRunStop &&
                        BillGenerationContext.UserExceptionLevel != UserExceptionSeverityLevel.Warning)
                    {
                        if (UserException.IsEvaluatedSeverityLevel == UserExceptionSeverityLevel.Warning ||
                            (UserException.IsEvaluatedSeverityLevel == UserExceptionSeverityLevel.LineItemStop && BillGenerationContext.UserExceptionLevel == UserExceptionSeverityLevel.Information))
                        {
                            BillGenerationContext.UserExceptionLevel = UserException.IsEvaluatedSeverityLevel;
                        }
                    }
                    break;
            }

            return result;
        }
    }
}
