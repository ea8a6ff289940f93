/*
 * Models one account's bill within one bill type of a bill run. It gathers the account's activity
 * rows, works out the bill's dates and line items, and queues the bill row for insert or update.
 * The intended order of calls is LoadActivities, then ProcessEachBill, then Save. ProcessEachBill
 * sets the bill context, calculates due, delinquent, extract and billing-period dates, builds line
 * items through LineItemFactory and applies surcharges. Save checks bill-level user exceptions and
 * fills shared SQL builders taken from BuilderService. When a builder later runs, its
 * after-execution handler saves the eligible line items of each bill that succeeded. The class can
 * also convert itself into an IBill business object through its TypeConverter and IConvertible
 * members.
 */
using System;
using System.Collections;
using System.Linq;
using System.Data;
using System.ComponentModel;
using System.Globalization;

using Welririx.Core;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Data.StmtHandler.SqlBuilder;
using Welririx.Core.AccessControl;

using Welririx.Billing.BatchProcesses.BillGeneration.LineItems;
using Welririx.Billing.BatchProcesses.BillGeneration.Services;
using Welririx.Core.Business;
using Welririx.Billing.BillingCommon;
using System.Collections.Generic;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Common
{
	///<summary>
	///	The class for data storage of a Bill.
	///	Other bill types will inherit this class.
	///</summary>
	public class Bill : TypeConverter, IConvertible
	{
		#region Private Fields

		/// <summary>
		/// Starts at 1 and is written as PREVIOUSBILLKEY unchanged unless a caller sets
		/// PreviousBillKey first.
		/// </summary>
		private int _previousBillKey = 1;
		private DateTime _lastCycleBillsToDate = NullDefault.DateTimeDefault;
		private readonly BillType _billType;
		private readonly Account _account;

		private readonly BaseLineItemList _lineItemList;
		private readonly IAccessUser _accessUser;

		private int _billKey;
		private readonly ArrayList _unprocessedActivities;

		private int _billingPeriodDays = 0;
		private DateTime _lastBilledReadingDate;
		private DateTime _latestServiceStopDate;

		private readonly ArrayList _messages;
		private int _batchIdentifier;
		private readonly BillTypeUserException _processUserException;
		/// <summary>
		/// Guards CanSave so that bill-level user exceptions are evaluated once per instance.
		/// Evaluation can run an insert query and can change _noBillFlag, so repeating it would
		/// repeat both.
		/// </summary>
		private bool _exceptionsEvaluated = false;
		private DateTime _delinquentDate = DateTime.MinValue;
		private DateTime _dueDate = DateTime.MinValue;
		/// <summary>
		/// Passed to the insert builder as its primary-key bind delegate. It casts the associated
		/// object to Bill and stores the generated key in BillKey, so GetBillProxy and the UPDATE's
		/// BILLKEY filter can find the row.
		/// </summary>
		private readonly Action<object, object> _pkBind = (bill, key) => ((Bill)bill).BillKey = Converter.ConvertToInt32(key);
		/// <summary>
		/// Holds "N" until EvaluateUserExceptionsForBill switches it to "Y". Both CreateBill and
		/// UpdateBill write it as NOBILLFLAG, so it must be settled before they run, which CanSave
		/// ensures.
		/// </summary>
		private string _noBillFlag = "N";
		private int _settlementKey = 1;
		private int _budgetBillingPlanKey = 1;
		/// <summary>
		/// House this variable temporarily. Do not use this bill level. There are more details in monthly bill.
		/// </summary>
		private decimal _cumulativeVariance = 0.00M;
		/// <summary>
		/// Filled only by EvaluateUserExceptionsForLineItem with line items that raised no
		/// line-item exception. SaveLineItems saves from this list, not from LineItemList.
		/// </summary>
		private readonly IList<BaseLineItem> _eligibleLineItems = new List<BaseLineItem>();
		/// <summary>
		/// Set by the dynamic period getters when a service stop date (this flag) or a service
		/// start date (the next flag) chose the period boundary. CalculateBillingPeriodDates reads
		/// them afterwards to pull that boundary back to the bill run's own period.
		/// </summary>
		private bool _billingPeriodUsingServiceStopDate = false;
		private bool _billingPeriodUsingServiceStartDate = false;
		#endregion

		#region Public Properties

		public int SettlementKey
		{
			get { return _settlementKey; }
			set { _settlementKey = value; }
		} 
		/// <summary>
		/// The setter rounds to two places with Math.Round's default to-even rule. For example,
		/// 1.005 is stored as 1.00 and 1.015 as 1.02.
		/// </summary>
		public decimal CumulativeVariance
		{
			get { return _cumulativeVariance; }
			set { _cumulativeVariance = Math.Round(value,2); }
		}

		public int BudgetBillingPlanKey
		{
			get { return _budgetBillingPlanKey; }
			set { _budgetBillingPlanKey = value; }
		}
		

		public decimal ActualAmount
		{
			get
			{
				// Leaves out FYI line items before summing ActualAmount, then rounds to two
				// places. It is recomputed from the current list on every read.
				return Math.Round(LineItemList.Where(x => !x.IsFYILineItem).Sum(x => x.ActualAmount),2);
			}
		}
		/// <summary>
		/// Variance amount.
		/// </summary>
		public decimal VarianceAmount
		{
			get
			{
				// Sums ActualAmount minus Amount over every line item, FYI items included. For
				// example, items (actual 10.004, amount 9) and (actual 5, amount 5) give 1.004,
				// which rounds to 1.00.
				return Math.Round(LineItemList.Sum(x => x.ActualAmount - x.Amount), 2);
			}
		}
		/// <summary>
		/// Settlement amount. It's summation of amounts of all line items within the bill where wash indicator is true.
		/// </summary>
		public decimal SettlementAmount
		{
			get
			{
				// Uses only line items whose setup one-off option is Wash, and sums their billed
				// Amount, not their ActualAmount.
				return Math.Round(LineItemList.Where(x => x.LineItemSetup.OneOffTypeIndicator == LineItemSetupOneOffOption.Wash).Sum(x => x.Amount), 2);				
			}
		}
		#endregion
		#region Public InstanceProperties

		///<summary>
		///	The bill type.
		///</summary>
		public BillType BillType
		{
			get
			{
				return _billType;
			}
		}

		/// <summary>
		/// Returns false only when IsUserException is true and the evaluated severity is Abortive.
		/// Any other outcome, including warnings and NoBill, still lets Save go ahead.
		/// </summary>
		public bool CanSave
		{
			get
			{
				if (!_exceptionsEvaluated)
				{
					// The first read triggers bill-level exception evaluation and asserts its
					// result. Later reads reuse the outcome through the IsUserException and
					// BillTypeUserException state.
					EvaluateUserExceptionsForBill().Assert();
					_exceptionsEvaluated = true;

				}

				if (!IsUserException || !(this.BillTypeUserException.UserException.IsEvaluatedSeverityLevel == UserExceptionSeverityLevel.Abortive))
				{
					return true;
				}

				return false;
			}
		}

		///<summary>
		///	The account.
		///</summary>
		public Account Account
		{
			get
			{
				return _account;
			}
		}

		///<summary>
		///	The list of line items.
		///</summary>
		public BaseLineItemList LineItemList
		{
			get
			{
				return _lineItemList;
			}
		}

		///<summary>
		///	The access user.
		///</summary>
		public IAccessUser AccessUser
		{
			get
			{
				return _accessUser;
			}
		}

		/// <summary>
		/// This property return the net Principal Total Amount of the bill
		/// </summary>
		public decimal PrincipalTotalAmount
		{
			get
			{
				// Delegates to the line item list, passing the run type, so the principal amount
				// can differ between run types for the same items.
				return LineItemList.CalculatePrincipalLineItemsAmount(_billType.ClonedBillRun.RunType);
			}
		}

		///<summary>
		///	The delinquent date.
		///</summary>
		public DateTime DelinquentDate
		{
			get
			{
				return _delinquentDate;
			}
			set
			{
				// Keeps only the date part. Assigning DueDate (23:59:59) here therefore stores
				// midnight of that same day.
				_delinquentDate = value.Date;
			}
		}

		///<summary>
		///	The due date.
		///</summary>
		public DateTime DueDate
		{
			get
			{
				return _dueDate;
			}
			set
			{
				// Stores the last second of the given day. For example, 10 March 14:30 becomes 10
				// March 23:59:59, which is why CalculateDueDate compares only the .Date part
				// against the null default.
				_dueDate = value.Date.AddDays(1).AddSeconds(-1);
			}
		}

		/// <summary>
		/// The extract date for direct debit.
		/// </summary>
		public DateTime ExtractDate
		{
			get;
			set;
		}

		/// <summary>
		/// The deferred penalty date to calculate with.
		/// </summary>
		public DateTime DeferredPenaltyDate
		{
			get;
			set;
		}

		/// <summary>
		/// The early paid discount date to calculate with.
		/// </summary>
		public DateTime EarlyPayDiscountDate
		{
			get;
			set;
		}

		/// <summary>
		/// The deferred penalty amount calculated for the bill.
		/// </summary>
		public decimal DeferredPenaltyAmount
		{
			get
			{
				// Gives a non-zero amount only when the late-payment feature switch is on and the
				// bill type is a Penalty type. For example, an apply amount of 120.00 with a value
				// of 0.05 gives 6.00.
				if(BillGenerationContext.FeatureSwitches.IsActivated(BillingFeatureSwitches.LATE_PAYMENT_PENALTY_DISCOUNT) && _billType.DiscountPenaltyType == DiscountPenaltyType.Penalty)
				{
					return Math.Round(DiscountPenaltyApplyLineItemAmount * _billType.DiscountPenaltyValue,2);
				}
				return 0;
			}
		}

		/// <summary>
		/// The early paid discount amount calculated for the bill.
		/// </summary>
		public decimal EarlyPayDiscountAmount
		{
			get
			{
				// Mirrors DeferredPenaltyAmount, but applies only to the Discount type. Both read
				// DiscountPenaltyApplyLineItemAmount, which callers must set beforehand.
				if(BillGenerationContext.FeatureSwitches.IsActivated(BillingFeatureSwitches.LATE_PAYMENT_PENALTY_DISCOUNT) && _billType.DiscountPenaltyType == DiscountPenaltyType.Discount)
				{
					return Math.Round(DiscountPenaltyApplyLineItemAmount * _billType.DiscountPenaltyValue, 2);
				}
				return 0;
			}
		}

		/// <summary>
		/// The DiscountPenalty Apply LineItem Amount calculated for the bill.
		/// </summary>
		public decimal DiscountPenaltyApplyLineItemAmount
		{
			get;
			set;
		}

		///<summary>
		///	The bill key.
		///</summary>
		public int BillKey
		{
			get
			{
				return _billKey;
			}
			set
			{
				_billKey = value;
			}
		}

		///<summary>
		///	The previous bill key.
		///</summary>
		public int PreviousBillKey
		{
			get
			{
				return _previousBillKey;
			}
			set
			{
				_previousBillKey = value;
			}
		}

		///<summary>
		///	The last cycle bills Date
		///</summary>
		public DateTime LastCycleBillsToDate
		{
			get
			{
				return _lastCycleBillsToDate;
			}
			set
			{
				_lastCycleBillsToDate = value;
			}
		}

		///<summary>
		///	The unprocessed data.
		///	It is the data of meter readings which hasn't been
		///	used to calculate a line item yet.
		///</summary>
		public ArrayList UnprocessedActivities
		{
			get
			{
				return _unprocessedActivities;
			}
		}

		///<summary>
		///	The number of days covered by a bill.
		///</summary>
		public int BillingPeriodDays
		{
			get
			{
				return _billingPeriodDays;
			}
			set
			{
				_billingPeriodDays = value;
			}
		}

		///<summary>
		/// The Bill From Date.
		///</summary>
		public DateTime BillFromDate
		{
			get;
			private set;
		}

		///<summary>
		/// The Bill To Date.
		///</summary>
		public DateTime BillToDate
		{
			get;
			private set;
		}

		///<summary>
		///	The messages.
		///</summary>
		public ArrayList Messages
		{
			get
			{
				return _messages;
			}
		}

		///<summary>
		///	The last meter reading date of previous bill.
		///</summary>
		public DateTime LastBilledReadingDate
		{
			get
			{
				return _lastBilledReadingDate;
			}
			set
			{
				_lastBilledReadingDate = value;
			}
		}

		/// <summary>
		/// The latest service stop date to use when no more readings available.
		/// </summary>
		public DateTime LatestServiceStopDate
		{
			get
			{
				return _latestServiceStopDate;
			}
			set
			{
				_latestServiceStopDate = value;
			}
		}

		/// <summary>
		/// Read as the first candidate for the dynamic billing-period end date. It is set only from
		/// inside this assembly.
		/// </summary>
		public DateTime LatestReadyToBillReading
		{
			get;
			internal set;
		}

		///<summary>
		///	Tell if the minimun charge is applied for a line item.
		///</summary>
		public bool IsMinimumChargeApplied
		{
			get;
			set;
		}

		/// <summary>
		/// Tells if the retained bill is estimated.
		/// </summary>
		public bool IsEstimated
		{
			get;
			set;
		}

		///<summary>
		///	The batch identifier
		///</summary>
		public int BatchIdentifier
		{
			get
			{
				return _batchIdentifier;
			}
			set
			{
				_batchIdentifier = value;
			}
		}

		/// <summary>
		/// Check if the list of line items has a credit
		/// </summary>
		public bool HasCredit
		{
			get;
			set;
		}

		/// <summary>
		/// Check if the bill caused exception.
		/// </summary>
		public bool IsUserException { get; set; }

		/// <summary>
		///	The User exception for the Bill
		///</summary>
		public BillTypeUserException BillTypeUserException
		{
			get
			{
				return _processUserException;
			}
		}

		#endregion

		#region Constructors
		/// <summary>
		/// Takes the access user and an initial billing period from the cloned bill run. A
		/// ReCalculate run or a FinalBill run keeps these period dates, because CalculateBillDates
		/// does not replace them for ReCalculate and CalculateBillingPeriodDates copies the run's
		/// dates for FinalBill.
		/// </summary>
		public Bill(BillType billType, Account account)
		{
			_billType = billType;
			_account = account;
			_accessUser = billType.ClonedBillRun.UserInfo;
			BillFromDate = billType.ClonedBillRun.BillingPeriodFromDate;
			BillToDate = billType.ClonedBillRun.BillingPeriodToDate;

			_lineItemList = new BaseLineItemList();
			_messages = new ArrayList();
			_processUserException = new BillTypeUserException(_billType);
			_processUserException.InitializeException();
			_unprocessedActivities = new ArrayList();
		}
		#endregion


		#region Public Methods

		/// <summary>
		/// Decides which activity rows this bill will process. Rows that carry an account service
		/// must resolve a line item setup and create an account service on Account before they are
		/// queued in UnprocessedActivities. Rows without one are queued directly. The loop stops at
		/// the first failed result, and that result is returned.
		/// </summary>
		public Result LoadActivities(IBillRun clonedBillRun, DataTable newBills, DataSet meterReadings)
		{
			var result = Result.Success;
			foreach (DataRow activity in newBills.Rows)
			{
				//Switch that determines whether AccountService has to be loader or not 
				int accountServiceKey = Converter.CastToInt(activity["AccountServiceKey"]);

				// A key of 1 or less means the row has no account service, so no setup lookup or
				// service creation is done for it.
				if (accountServiceKey > 1)
				{
					ILineItemSetup lineItemSetup;
					int lineItemSetupKey = Converter.CastToInt(activity["LineItemSetupKey"]);

					// The setup lookup goes through the bill type's loaded setups. If it fails,
					// lineItemSetup is not used and the loop stops after this row.
					result += BillType.LoadedLineItemSetups.TryGetValue(lineItemSetupKey, AccessUser, out lineItemSetup);

					if (result.IsSuccess)
					{
						result += Account.CreateAccountService(clonedBillRun, this, activity, meterReadings, lineItemSetup);
					}
					if (result.IsSuccess)
					{
						// The row is queued only if the account now holds a service for this
						// account-service and setup pair. Otherwise an error with code 3, naming
						// the setup code, ends the loading.
						if (result.IsSuccess && Account.Services.ContainsKey(accountServiceKey, lineItemSetupKey))
						{
							UnprocessedActivities.Add(activity);
						}
						else
						{
							result += new Result(3L, ResultSeverity.Error, "Account " + Account.AccountNumber + " not billed – No unbilled meter readings were found for service " + lineItemSetup.Code);
						}
					}
				}
				else
				{
					UnprocessedActivities.Add(activity);
				}
				// Because result accumulates, one failure anywhere stops processing of all later
				// rows.
				if (result.HasFailed)
				{
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Runs the per-bill steps in a fixed order. Each step runs only while the accumulated
		/// result is still a success. Bill dates come before line items, and line items come before
		/// surcharges, because GetAmountToSurcharge reads the line items that CreateLineItems has
		/// produced.
		/// </summary>
		public Result ProcessEachBill()
		{
			var result = Result.Success;
			IAccount parentAccount = Account.GetAccountProxy();

			// Without an account proxy the run context cannot be told which bill is current, so
			// the bill fails at once with a failure result.
			if (parentAccount == null)
			{
				result += new Result(this, -1L, ResultSeverity.Failure, "No accountProxy found for accountkey " + Account.AccountKey);
			}
			// Registers this bill as the current bill on the account proxy's run context before
			// any dates or line items are calculated.
			if (result.IsSuccess)
			{
				((BillRunContext)parentAccount.BillRunContext).SetCurrentBillContext(BillType.ClonedBillRun, this);

			}
			if (result.IsSuccess)
			{
				result += CalculateBillDates();
			}
			if (result.IsSuccess)
			{
				result += CreateLineItems();
			}

			if (result.IsSuccess)
			{
				result += _billType.Surcharges.ProcessSurchargeDiscount(this);
			}
			return result;
		}

		/// <summary>
		/// The due date is calculated first because the delinquent date, the extract date and the
		/// discount and penalty fallbacks all start from DueDate.
		/// </summary>
		public Result CalculateBillDates()
		{
			var result = Result.Success;
			result += CalculateDueDate();

			if (result.IsSuccess)
			{
				result += CalculateDelinquentDate();
			}

			if (result.IsSuccess)
			{
				result += CalculateExtractDate();
			}

			// ReCalculate runs skip the billing period and the discount and penalty dates, keeping
			// the period that the constructor copied from the bill run.
			if (result.IsSuccess && _billType.ClonedBillRun.RunType != BillRunType.ReCalculate)
			{
				result += CalculateBillingPeriodDates();

				// Only one of the two dates is calculated, chosen by the bill type's
				// DiscountPenaltyType, and only while the late-payment feature switch is on.
				if (result.IsSuccess
						&& _billType.DiscountPenaltyType != DiscountPenaltyType.None
						&& BillGenerationContext.FeatureSwitches.IsActivated(BillingFeatureSwitches.LATE_PAYMENT_PENALTY_DISCOUNT))
				{
					switch (_billType.DiscountPenaltyType)
					{
						case DiscountPenaltyType.Discount:
							result += CalculateEarlyPaymentDate();
							break;
						case DiscountPenaltyType.Penalty:
							result += CalculateDeferredPenaltyDate();
							break;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Turns each queued activity row into line item processing. The row's TYPEINDICATOR and
		/// ONEOFFOPTIONINDICATOR values, together with the run type, pick the processor from
		/// LineItemFactory. The first failure is logged with the activity type, account and bill
		/// type, and it stops the loop.
		/// </summary>
		private Result CreateLineItems()
		{
			var result = Result.Success;
			DataRow row;
			LineItemSetupTypeIndicator typeIndicator;
			LineItemSetupOneOffOption oneOffValue;
			for (int i = 0; i < UnprocessedActivities.Count; i++)
			{

				row = (DataRow)UnprocessedActivities[i];


				// Enum.Parse needs the column text to match an enum member name. Text that matches
				// no member makes it throw rather than return a failure result.
				typeIndicator = (LineItemSetupTypeIndicator)Enum.Parse(typeof(LineItemSetupTypeIndicator), Converter.CastToString(row["TYPEINDICATOR"]));
				oneOffValue = (LineItemSetupOneOffOption)Enum.Parse(typeof(LineItemSetupOneOffOption), Converter.CastToString(row["ONEOFFOPTIONINDICATOR"]));



				result += LineItemFactory.GenerateLineItem(typeIndicator, oneOffValue, _billType.ClonedBillRun.RunType).ProcessAccountActivity(row, this);
				if (result.HasFailed)
				{
					ProcessLog.Publish(ProcessLog.BillRunLog, this, String.Format("Error occurred while processing AccountActivities of Activity Type {0} for Account {1} on BillTypeKey {2}", typeIndicator.ToString(), Account.AccountNumber, _billType.BillTypeKey));
					break;
				}

			}
			return result;
		}

		/// <summary>
		/// Looks up this bill in the proxy cache by its BillKey. A failed lookup result, or any
		/// exception thrown by the cache, is turned into a ResultException, so callers get either a
		/// proxy or an exception and never a failure result.
		/// </summary>
		public IBill GetBillProxy()
		{
			var result = Result.Success;
			IBill bill = null;
			try
			{
				result += BillGenerationContext.CacheManager.BillProxyCache.TryGetValue(_billKey, out bill);
			}
			catch (Exception exp)
			{
				result += new Result(this, 2519999L, ResultSeverity.Failure, "System Exception. ", exp);
			}
			if (result.HasFailed)
			{
				throw new ResultException(result);
			}
			return bill;
		}

		/// <summary>
		/// Adds up, across the given line item setup keys, the amount that the line item list
		/// reports as surchargeable for each key, starting from NullDefault.DecimalDefault. Each
		/// element of the list is cast to int by the foreach.
		/// </summary>
		public decimal GetAmountToSurcharge(ArrayList onApplyLineItemSetups)
		{
			decimal retVal = NullDefault.DecimalDefault;
			if (_lineItemList != null)
			{
				foreach (int lineItemSetupKey in onApplyLineItemSetups)
				{
					retVal += _lineItemList.GetAmountToSurcharge(lineItemSetupKey);
				}
			}
			return retVal;
		}

		/// <summary>
		/// Starts from the bill run's due date. An account-class rule is applied first, and the
		/// bill type rule is applied only if the account class set nothing. For example, a run due
		/// date of 10 March, account DueDateDays 0 and bill type DueDateDays 14 give 24 March
		/// 23:59:59.
		/// </summary>
		private Result CalculateDueDate()
		{
			var result = Result.Success;
			bool calculated = false;
			DueDate = _billType.ClonedBillRun.DueDate;
			result += EvaluteAccountClassDueDate(ref calculated);

			if (!calculated)
			{
				result += EvaluteBillTypeDueDate(ref calculated);
			}

			// Compares date parts because the DueDate setter always moves the time to 23:59:59.
			if (DueDate.Date == NullDefault.DateTimeDefault.Date)
			{
				result += new Result(this, 2519980L, ResultSeverity.Failure, "Due Date is NULL in CalculateDueDate().");
			}
			return result;
		}

		/// <summary>
		/// Starts from DueDate cut to midnight, then applies the account-class rule or, failing
		/// that, the bill type rule. For example, a due date of 24 March 23:59:59 with bill type
		/// DelinquencyDateDays 7 gives 31 March.
		/// </summary>
		private Result CalculateDelinquentDate()
		{
			var result = Result.Success;
			bool calculated = false;
			DelinquentDate = DueDate;
			result += EvaluteAccountClassDelinquentDate(ref calculated);

			if (!calculated)
			{
				result += EvaluteBillTypeDelinquentDate(ref calculated);
			}

			if (DelinquentDate == NullDefault.DateTimeDefault)
			{
				result += new Result(this, 2519980L, ResultSeverity.Failure, "Delinquent Date is NULL in CalculateDelinquentDate(). ");
			}
			return result;
		}

		/// <summary>
		/// Sets ExtractDate only when the multiple-run direct debit switch is on, the run is not a
		/// cancel-rebill and the account is on active direct debit. Otherwise ExtractDate keeps
		/// whatever value it had, and no error is raised.
		/// </summary>
		private Result CalculateExtractDate()
		{
			var result = Result.Success;
			if (BillGenerationContext.FeatureSwitches.IsActivated(BillingFeatureSwitches.MUTLIPLE_BILL_RUN_DD_EXTRACT)
					&& _billType.ClonedBillRun.IsCancelReBill == false
					&& Account.IsAccountOnActiveDirectDebit)
			{
				if (BillGenerationContext.DirectDebitSetup != null)
				{
					int offsetCount = BillGenerationContext.DirectDebitSetup.PreNoteExtractDateDays;

					// With zero cycles, a negative pre-note offset is worked out by the setups
					// from the period start, the due date and the offset. A zero or positive
					// offset simply reuses DueDate.
					if (BillGenerationContext.DirectDebitSetup.DirectDebitNumberOfCycles == 0)
					{
						if (offsetCount < 0)
						{
							ExtractDate = BillGenerationContext.DirectDebitSetups.CalculateExtractDate(
									_accessUser, _billType.ClonedBillRun.BillingPeriodFromDate, DueDate, offsetCount);
						}
						else
						{
							ExtractDate = DueDate;
						}
					}
					else
					{
						// Cycle days for the run's billing period must be loaded before the
						// extract date is calculated from the due date, the account key and the
						// offset.
						BillGenerationContext.DirectDebitSetups.LoadDirectDebitSetupCycleDays(
								_accessUser, _billType.ClonedBillRun.BillingPeriodFromDate, _billType.ClonedBillRun.BillingPeriodToDate);

						ExtractDate = BillGenerationContext.DirectDebitSetups.CalculateExtractDate(DueDate, _account.AccountKey, offsetCount);
					}


				}
				else
				{
					// If no direct debit setup exists, the bill fails with code 5 and ExtractDate
					// is left unset.
					result += new Result(5L, ResultSeverity.Error, "Account " + Account.AccountNumber + " not billed – No Direct Debit Set up to generate Direct Debit bill.");
				}
			}
			return result;
		}

		/// <summary>
		/// FinalBill runs use the run's period as it stands. Other runs take static or dynamic
		/// dates, try to recover an inverted period for final accounts, and then clamp boundaries
		/// that came from service dates. The day count is always recomputed, whichever branch ran.
		/// </summary>
		private Result CalculateBillingPeriodDates()
		{
			var result = Result.Success;
			if (_billType.ClonedBillRun.RunType == BillRunType.FinalBill)
			{
				BillFromDate = _billType.ClonedBillRun.BillingPeriodFromDate;
				BillToDate = _billType.ClonedBillRun.BillingPeriodToDate;
			}
			else
			{
				BillFromDate = GetBillingPeriodFromDate();
				BillToDate = GetBillingPeriodToDate();
				// An inverted period, with the from date after the to date, is retried once for
				// final accounts. Setting BilledInAdvance makes the dynamic from-date getter
				// return the run's from date.
				if (BillFromDate.CompareTo(BillToDate) > 0)
				{
					if (this.Account.IsFinal)
					{
						Account.BilledInAdvance = true;
						BillFromDate = GetBillingPeriodFromDate();
					}
					if (BillFromDate.CompareTo(BillToDate) > 0)
					{
						// If the period is still inverted after the retry, the bill fails with
						// code 0 and both dates are given in the message.
						result += new Result(0L, ResultSeverity.Error, "Account " + Account.AccountNumber + " not billed – Invalid billing period. From: " + BillFromDate.Date.ToShortDateString() + " To: " + BillToDate.Date.ToShortDateString());
					}
				}

				// A boundary taken from a service date is pulled back to the run's boundary. A
				// later start moves back to the run's from date, and a stop date is replaced by
				// the run's to date.
				if (result.IsSuccess && UseDynamicBilling)
				{
					if (_billingPeriodUsingServiceStartDate && BillFromDate > _billType.ClonedBillRun.BillingPeriodFromDate)
					{
						BillFromDate = _billType.ClonedBillRun.BillingPeriodFromDate;
					}
					if (_billingPeriodUsingServiceStopDate)
					{
						BillToDate = _billType.ClonedBillRun.BillingPeriodToDate;
					}
				}
			}
			// Counts both end days. For example, 1 January to 31 January gives 30 + 1 = 31 days.
			_billingPeriodDays = BillToDate.Subtract(BillFromDate).Days + 1;
			return result;
		}

		/// <summary>
		/// Dynamic billing applies when either the bill type asks for it or the account is final.
		/// </summary>
		public bool UseDynamicBilling
		{
			get
			{
				return _billType.IsDynamicBillingPeriod || Account.IsFinal;
			}
		}

		/// <summary>
		/// Uses the run's to date unless dynamic billing applies. The dynamic getter can also set
		/// _billingPeriodUsingServiceStopDate as a side effect.
		/// </summary>
		private DateTime GetBillingPeriodToDate()
		{
			DateTime billingPeriodToDate = _billType.ClonedBillRun.BillingPeriodToDate;
			if (UseDynamicBilling)
			{
				billingPeriodToDate = GetDynamicBillingPeriodToDate();
			}
			return billingPeriodToDate;
		}

		/// <summary>
		/// Prefers the latest ready-to-bill reading date. A known latest service stop date replaces
		/// it only when no consumption service is still open past the run's end. Without a reading,
		/// the stop date is used unless any service stays open past the run's end. In the remaining
		/// cases the run's to date is used.
		/// </summary>
		private DateTime GetDynamicBillingPeriodToDate()
		{
			DateTime billingPeriodToDate = this.LatestReadyToBillReading.Date;

			if (billingPeriodToDate != NullDefault.DateTimeDefault)
			{
				if (_latestServiceStopDate != NullDefault.DateTimeDefault)
				{
					var allServicesStopped = false;
					// The flag becomes true as soon as one consumption service has no stop date or
					// stops after the run's period end. In that case the reading date is kept.
					foreach (AccountService service in Account.Services.Values)
					{
						if (service is AccountServiceConsumption)
						{
							if (service.ServiceStopDate == NullDefault.DateTimeDefault || service.ServiceStopDate > _billType.ClonedBillRun.BillingPeriodToDate)
							{
								allServicesStopped = true;
								break;
							}
						}
					}
					if (!allServicesStopped)
					{
						billingPeriodToDate = _latestServiceStopDate;
						_billingPeriodUsingServiceStopDate = true;
						// This second scan covers every service type, not just consumption
						// services. Any service still open past the run's end reverts the date to
						// the run's to date and clears the stop-date flag.
						foreach (AccountService service in Account.Services.Values)
						{
							if (service.ServiceStopDate == NullDefault.DateTimeDefault || service.ServiceStopDate > _billType.ClonedBillRun.BillingPeriodToDate)
							{
								billingPeriodToDate = _billType.ClonedBillRun.BillingPeriodToDate;
								_billingPeriodUsingServiceStopDate = false;
								break;
							}
						}
					}
				}
			}
			else
			{
				// With no ready-to-bill reading, the stop date wins only if no service runs past
				// the run's end. The scan does not break, but every match sets the same values.
				if (_latestServiceStopDate != NullDefault.DateTimeDefault)
				{
					billingPeriodToDate = _latestServiceStopDate;
					_billingPeriodUsingServiceStopDate = true;
					foreach (AccountService service in Account.Services.Values)
					{
						if (service.ServiceStopDate == NullDefault.DateTimeDefault || service.ServiceStopDate > _billType.ClonedBillRun.BillingPeriodToDate)
						{
							billingPeriodToDate = _billType.ClonedBillRun.BillingPeriodToDate;
							_billingPeriodUsingServiceStopDate = false;
						}
					}

				}
				else
				{
					billingPeriodToDate = _billType.ClonedBillRun.BillingPeriodToDate;
				}
			}
			return billingPeriodToDate;
		}

		private DateTime GetBillingPeriodFromDate()
		{
			DateTime billingPeriodFromDate = _billType.ClonedBillRun.BillingPeriodFromDate;
			if (UseDynamicBilling)
			{
				billingPeriodFromDate = GetDynamicBillingPeriodFromDate();
			}

			return billingPeriodFromDate.Date;
		}

		/// <summary>
		/// Returns the run's from date for accounts billed in advance. Otherwise it starts the
		/// period the day after the last cycle's bills ended, or from the earliest service start
		/// when there was no earlier cycle. Any remaining null default falls back to the run's from
		/// date.
		/// </summary>
		private DateTime GetDynamicBillingPeriodFromDate()
		{
			if (Account.BilledInAdvance)
			{
				return _billType.ClonedBillRun.BillingPeriodFromDate;
			}
			DateTime billingPeriodFromDate = _lastCycleBillsToDate;
			DateTime lastStartDate = NullDefault.DateTimeDefault;

			// With no previous cycle, one service that started before both the run's from date and
			// the bill type's effective date is enough to fall back to the run's from date.
			// Otherwise the earliest service start date is used.
			if (billingPeriodFromDate == NullDefault.DateTimeDefault)
			{
				bool serviceFound = true;
				foreach (AccountService service in Account.Services.Values)
				{
					if (service.ServiceStartDate != NullDefault.DateTimeDefault)
					{
						if ((service.ServiceStartDate < _billType.ClonedBillRun.BillingPeriodFromDate) && (service.ServiceStartDate < _billType.ClonedBillRun.BillType.EffectiveDate))
						{
							serviceFound = false;
							break;
						}
						if (lastStartDate == NullDefault.DateTimeDefault || service.ServiceStartDate < lastStartDate)
						{
							lastStartDate = service.ServiceStartDate;
						}
					}
				}
				// When no service carries a start date, serviceFound stays true and lastStartDate
				// stays at the null default. The flag is then set, and the final null-default
				// check supplies the run's from date.
				if (serviceFound)
				{
					_billingPeriodUsingServiceStartDate = true;
					billingPeriodFromDate = lastStartDate;
				}
				else
				{
					billingPeriodFromDate = _billType.ClonedBillRun.BillingPeriodFromDate;
				}
			}

			else
			{
				//Get the lowest ServiceStartDate
				billingPeriodFromDate = billingPeriodFromDate.AddDays(1);
				// Only services not stopped before the new from date count here. For example, with
				// the last cycle ending 31 January the period starts 1 February, and a single
				// service that started 10 February moves the start to 10 February.
				foreach (AccountService service in Account.Services.Values)
				{
					if (service.ServiceStopDate == NullDefault.DateTimeDefault || service.ServiceStopDate >= billingPeriodFromDate)
					{
						if (lastStartDate == NullDefault.DateTimeDefault || service.ServiceStartDate < lastStartDate)
						{
							lastStartDate = service.ServiceStartDate;
						}
					}
				}
				if (lastStartDate > billingPeriodFromDate)
				{
					_billingPeriodUsingServiceStartDate = true;
					billingPeriodFromDate = lastStartDate;
				}
			}

			// Catches every path that left the date unset, so callers always get a real date.
			if (billingPeriodFromDate == NullDefault.DateTimeDefault)
			{
				billingPeriodFromDate = _billType.ClonedBillRun.BillingPeriodFromDate;
			}
			return billingPeriodFromDate;
		}

		/// <summary>
		/// A formula key above 1 makes the date formula decide the discount date. Otherwise a
		/// positive day count moves back from DueDate. Any unset result falls back to DueDate. For
		/// example, DueDate 24 March 23:59:59 with 5 days gives 19 March 23:59:59.
		/// </summary>
		private Result CalculateEarlyPaymentDate()
		{
			var result = Result.Success;

			if (_billType.DiscountPenaltyDaysFormulaKey > 1)
			{
				var calculatedDate = NullDefault.DateTimeDefault;
				// The formula is evaluated against the bill run's due date, not the DueDate just
				// calculated for this bill. A failed evaluation leaves the date unset, so the
				// fallback below applies.
				result += ProcessHelper.EvaluateDateFormula(_billType.DiscountPenaltyDaysFormulaKey, _billType.ClonedBillRun.DueDate, AccessUser, Account.GetAccountProxy(), ref calculatedDate);
				
				if(result.IsSuccess)
				{
					EarlyPayDiscountDate = calculatedDate;
				}
			}
			else if (_billType.DiscountPenaltyDays > 0)
			{
				EarlyPayDiscountDate = DueDate.AddDays(-_billType.DiscountPenaltyDays);
			}

			if (EarlyPayDiscountDate == NullDefault.DateTimeDefault)
			{
				EarlyPayDiscountDate = DueDate;
			}

			return result;
		}
		/// <summary>
		/// Works like CalculateEarlyPaymentDate, but the day count is added to DueDate. For
		/// example, 24 March 23:59:59 plus 7 days gives 31 March 23:59:59.
		/// </summary>
		private Result CalculateDeferredPenaltyDate()
		{
			var result = Result.Success;

			if (_billType.DiscountPenaltyDaysFormulaKey > 1)
			{
				var calculatedDate = NullDefault.DateTimeDefault;
				result += ProcessHelper.EvaluateDateFormula(_billType.DiscountPenaltyDaysFormulaKey, _billType.ClonedBillRun.DueDate, AccessUser, Account.GetAccountProxy(), ref calculatedDate);

				if(result.IsSuccess)
				{
					DeferredPenaltyDate = calculatedDate;
				}
			}
			else if (_billType.DiscountPenaltyDays > 0)
			{
				DeferredPenaltyDate = DueDate.AddDays(_billType.DiscountPenaltyDays);
			}

			if (DeferredPenaltyDate == NullDefault.DateTimeDefault)
			{
				DeferredPenaltyDate = DueDate;
			}

			return result;
		}

		/// <summary>
		/// A handler key above 1 takes priority over DueDateDays. The formula receives the current
		/// DueDate, which is the run's due date at this point, as its base. The flag is set only on
		/// success, so a failed formula lets the bill type rule run next.
		/// </summary>
		private Result EvaluteAccountClassDueDate(ref bool dueDateCalculated)
		{
			var result = Result.Success;

			// Check AccountClass DueDate
			if (Account.DueDateHandlerKey > 1)
			{
				var calculatedDate = NullDefault.DateTimeDefault;
				result += ProcessHelper.EvaluateDateFormula(Account.DueDateHandlerKey, DueDate, _accessUser, Account.GetAccountProxy(), ref calculatedDate);
				if (result.IsSuccess)
				{
					DueDate = calculatedDate;
					dueDateCalculated = true;
				}
			}
			else if (Account.DueDateDays > 0)
			{
				DueDate = DueDate.AddDays(Account.DueDateDays);
				dueDateCalculated = true;
			}

			return result;
		}

		/// <summary>
		/// Runs only when the account class set nothing. It uses the same key-above-1 formula rule,
		/// or otherwise adds a positive DueDateDays.
		/// </summary>
		private Result EvaluteBillTypeDueDate(ref bool dueDateCalculated)
		{
			var result = Result.Success;
			var calculatedDate = NullDefault.DateTimeDefault;

			// Check BillType DueDate
			if (_billType.DueDateFormulaKey > 1)
			{
				result += ProcessHelper.EvaluateDateFormula(_billType.DueDateFormulaKey, DueDate, _accessUser, Account.GetAccountProxy(), ref calculatedDate);

				if (result.IsSuccess)
				{
					DueDate = calculatedDate;
					dueDateCalculated = true;
				}
			}
			else if (_billType.DueDateDays > 0)
			{
				DueDate = DueDate.AddDays(_billType.DueDateDays);
				dueDateCalculated = true;
			}

			return result;
		}

		/// <summary>
		/// The formula's base is DueDate, while the day-count branch adds to DelinquentDate, which
		/// CalculateDelinquentDate has already set to the due day at midnight.
		/// </summary>
		private Result EvaluteAccountClassDelinquentDate(ref bool dueDateCalculated)
		{
			var result = Result.Success;

			// Check AccountClass DelinquentDate
			if (Account.DelinquentDateHandlerKey > 1)
			{
				var calculatedDate = NullDefault.DateTimeDefault;
				result += ProcessHelper.EvaluateDateFormula(Account.DelinquentDateHandlerKey, DueDate, _accessUser, Account.GetAccountProxy(), ref calculatedDate);
				if (result.IsSuccess)
				{
					DelinquentDate = calculatedDate;
					dueDateCalculated = true;
				}
			}
			else if (Account.DelinquentDateDays > 0)
			{
				DelinquentDate = DelinquentDate.AddDays(Account.DelinquentDateDays);
				dueDateCalculated = true;
			}

			return result;
		}

		/// <summary>
		/// This fallback mirrors the account-class rule, using the bill type's delinquency formula
		/// key or its day count.
		/// </summary>
		private Result EvaluteBillTypeDelinquentDate(ref bool dueDateCalculated)
		{
			var result = Result.Success;
			var calculatedDate = NullDefault.DateTimeDefault;

			// Check BillType DelinquentDate
			if (_billType.DelinquencyDateFormulaKey > 1)
			{
				result += ProcessHelper.EvaluateDateFormula(_billType.DelinquencyDateFormulaKey, DueDate, _accessUser, Account.GetAccountProxy(), ref calculatedDate);

				if (result.IsSuccess)
				{
					DelinquentDate = calculatedDate;
					dueDateCalculated = true;
				}
			}
			else if (_billType.DelinquencyDateDays > 0)
			{
				DelinquentDate = DelinquentDate.AddDays(_billType.DelinquencyDateDays);
				dueDateCalculated = true;
			}

			return result;
		}

		/// <summary>
		/// Must be set before Save. It supplies the shared insert and update builders and is passed
		/// on to each saved bill and line item in the after-execution handlers.
		/// </summary>
		public ISqlBuilderStorageService BuilderService { get; set; }

		/// <summary>
		/// Saves all the statements in respective sqlbuilders in BillGenerationContext.
		/// Associated Statements are also saved. If any statement execution fails, 
		/// the error object is handled in the Excecute() Handlers.
		/// </summary>
		/// <returns>Sql results.</returns>
		public Result Save()
		{
			// Save only queues values into the builders. The SQL runs elsewhere, and line items
			// are saved later by the builder's after-execution handler. Any exception thrown here,
			// including one from evaluating CanSave, becomes a failure result.
			var result = Result.Success;
			try
			{
				if (CanSave)
				{
					// A bill with no line items is still written when the account is final.
					// Otherwise it is recorded as skipped and logged.
					if (LineItemList.Count > 0 || Account.IsFinal)
					{
						// Paid status is asserted on the line items before CheckBillIsPaid reads
						// them for PAIDSTAT.
						LineItemList.AssertPaidStatus();
						if (BillType.ClonedBillRun.IsReCalculate)
						{
							result += UpdateBill();
						}
						else
						{
							result += CreateBill();
						}
					}
					else
					{
						BillGenerationContext.AddSkippedBill(this);
						ProcessLog.Publish(ProcessLog.BillRunLog, string.Format(
								"Unable to create/update bill for " + this.Account.AccountNumber + " because there were 0 line items " +
								"present on non-final bill."));
					}
				}
			}
			catch (Exception e)
			{
				result += new Result(-1L, ResultSeverity.Failure, e);
			}
			return result;
		}

		/// <summary>
		///This method creates a Sql Builder for update statement defined by the table structure
		/// Then fills in the data from IBill into table structure
		/// </summary>
		/// <returns></returns>
		private Result UpdateBill()
		{
			// The update builder is shared through BuilderService. The after-execution handler is
			// attached only when this call creates the builder, so it runs once per execution for
			// all bills queued in it.
			var insertSqlBuilder = BuilderService.GetUpdateBuilderFor<IBill>();

			if (insertSqlBuilder == null)
			{
				insertSqlBuilder = BuilderService.CreateUpdateBuilderFor<IBill>();
				insertSqlBuilder.AfterExecution += delegate(object source, SqlBuilderExecutionResultArgs args)
				{
					// Bills whose update failed are logged and recorded as failed, and their line
					// items are never saved.
					var failures = args.GetResultFailures<Bill>();

					foreach (var failure in failures)
					{
						ProcessLog.Publish(ProcessLog.BillRunLog,
															"Unable to create/update bill for " +
															failure.AssociatedObject.Account.AccountNumber + " due to an update/insert failure");

						BillGenerationContext.AddFailedBill(failure.AssociatedObject, failure.FailedResult);
					}

					var successfulObjects = args.GetSuccessfulObjects<Bill>();
					foreach (var bill in successfulObjects)
					{
						var saveResult = Result.Success;
						// Each successful bill receives this builder service before saving its
						// line items, because SaveLineItems passes it on to every line item.
						bill.BuilderService = BuilderService;
						saveResult += bill.SaveLineItems();
						if (saveResult.HasFailed)
						{
							BillGenerationContext.AddFailedBill(bill, saveResult);
						}
					}
				};
			}
			insertSqlBuilder.AssociateWith(this)
					.SetValueFor("ACCOUNTKEY", _account.AccountKey, typeof(int))
					.SetValueFor("BILLRUNKEY", _billType.ClonedBillRun.BillRunKey, typeof(int))
					.SetValueFor("BILLTYPEKEY", _billType.BillTypeKey, typeof(int))
					.SetValueFor("CALCULATEDFLAG", "Y", typeof(string))
					.SetValueFor("COLLKEY", 1, typeof(int))
					.SetValueFor("CONCCRED", 1, typeof(int))
					.SetValueFor("LIENKEY", 1, typeof(int))
					.SetValueFor("ACCTBALCALCFLAG", "Y", typeof(string))
					.SetValueFor("NOBILLFLAG", _noBillFlag, typeof(string))
					.SetValueFor("DUEDATE", DueDate, typeof(DateTime))
					.SetValueFor("DELINQUENTDATE", DelinquentDate, typeof(DateTime))
					.SetValueFor("BILLDATE", _billType.ClonedBillRun.BillDate, typeof(DateTime));

			// Preview re-calculations write freshly computed period dates from the getters. Other
			// runs write the stored BillFromDate and BillToDate.
			if (_billType.ClonedBillRun.RunType == BillRunType.PreviewReCalculate)
			{
				insertSqlBuilder.SetValueFor("BILLPERFRDATE", GetBillingPeriodFromDate(), typeof(DateTime))
						.SetValueFor("BILLPERTODATE", GetBillingPeriodToDate(), typeof(DateTime));
			}
			else
			{
				insertSqlBuilder.SetValueFor("BILLPERFRDATE", BillFromDate, typeof(DateTime))
						.SetValueFor("BILLPERTODATE", BillToDate, typeof(DateTime));
			}

			var isBillPaidValue = CheckBillIsPaid();

			insertSqlBuilder.SetValueFor("ADJAMT", 0, typeof(int))
					.SetValueFor("OVERAMT", 0, typeof(int))
					.SetValueFor("PRIORBILLAMT", 0, typeof(int))
					.SetValueFor("PAYORDER", _billType.PaymentOrder, typeof(int))
					.SetValueFor("PRINCIPALTOTALAMOUNT", PrincipalTotalAmount, typeof(decimal))
					.SetValueFor("DEPOSITLINEITEMSAMOUNT", LineItemList.CalculateDepositLineItemsAmount(_billType.ClonedBillRun.RunType), typeof(decimal))
					.SetValueFor("DISCOUNTLINEITEMSAMOUNT", LineItemList.CalculateDiscountLineItemsAmount(_billType.ClonedBillRun.RunType), typeof(decimal))
					.SetValueFor("PAYMENTLINEITEMSAMOUNT", LineItemList.CalculatePaymentLineItemsAmount(_billType.ClonedBillRun.RunType), typeof(decimal))
					.SetValueFor("PENALTYLINEITEMSAMOUNT", LineItemList.CalculatePenaltyLineItemsAmount(_billType.ClonedBillRun.RunType), typeof(decimal))
					.SetValueFor("ADJUSTMENTLINEITEMSAMOUNT", LineItemList.CalculateAdjustmentLineItemsAmount(_billType.ClonedBillRun.RunType), typeof(decimal))
					.SetValueFor("PAIDSTAT", isBillPaidValue, typeof(string))
					.SetValueFor("PAIDDTTM", isBillPaidValue == "Y" ? DateTime.Now : (object)DBNull.Value, typeof(DateTime))
					.SetValueFor("INSTTOTAMT", Math.Round(NullDefault.DecimalDefault, 2), typeof(decimal))
					.SetValueFor("INSTNO", Math.Round(NullDefault.DecimalDefault, 2), typeof(decimal))
					.SetValueFor("BILLADJAMT", Math.Round(NullDefault.DecimalDefault, 2), typeof(decimal))
					.SetValueFor("PREVIOUSBILLKEY", PreviousBillKey, typeof(int));

			// Discount and penalty columns are written on update only for preview re-calculations.
			// Other updates leave them out of the statement.
			if (_billType.ClonedBillRun.RunType == BillRunType.PreviewReCalculate)
			{
				insertSqlBuilder.SetValueFor("DISCEXPAMT", EarlyPayDiscountAmount, typeof(decimal));
				if (EarlyPayDiscountDate != NullDefault.DateTimeDefault)
				{
					insertSqlBuilder.SetValueFor("DISCEXPDATE", EarlyPayDiscountDate, typeof(DateTime));
				}
				else
				{
					insertSqlBuilder.SetValueFor("DISCEXPDATE", DBNull.Value, typeof(DateTime));
				}
				if (DeferredPenaltyDate != NullDefault.DateTimeDefault)
				{
					insertSqlBuilder.SetValueFor("DEFERREDPENALTYDATE", DeferredPenaltyDate, typeof(DateTime));
				}
				else
				{
					insertSqlBuilder.SetValueFor("DEFERREDPENALTYDATE", DBNull.Value, typeof(DateTime));
				}
				insertSqlBuilder.SetValueFor("DEFERREDPENALTYAMOUNT", DeferredPenaltyAmount, typeof(decimal));
			}

			if (ExtractDate != NullDefault.DateTimeDefault)
			{
				insertSqlBuilder.SetValueFor("EXTRACTDATE", ExtractDate, typeof(DateTime));
			}
			else
			{
				insertSqlBuilder.SetValueFor("EXTRACTDATE", DBNull.Value, typeof(DateTime));
			}

			insertSqlBuilder.SetValueFor("ENTNO", NullDefault.DecimalDefault, typeof(decimal))
					.SetValueFor("CREDITFLAG", HasCredit ? "Y" : "N", typeof(string));

			// With enhanced metered usage analysis on, the computed actual, settlement and
			// variance amounts are written. Otherwise those columns get the rounded decimal
			// default, while the plan and settlement keys are written in both cases.
			if (HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.ENHANCED_METERED_USAGE_ANALYSIS))
			{
				insertSqlBuilder.SetValueFor("BUDGETBILLINGPLANKEY", BudgetBillingPlanKey, typeof(int))
						.SetValueFor("ACTUALAMT", ActualAmount, typeof(decimal))
						.SetValueFor("SETLAMT", SettlementAmount, typeof(decimal))
						.SetValueFor("VARIAMT", VarianceAmount, typeof(decimal))
						.SetValueFor("CUMVARIAMT", CumulativeVariance, typeof(decimal))
						.SetValueFor("SETTLEMENTKEY", SettlementKey, typeof(int));
			}
			else
			{
				insertSqlBuilder.SetValueFor("BUDGETBILLINGPLANKEY", BudgetBillingPlanKey, typeof(int))
						.SetValueFor("ACTUALAMT", Math.Round(NullDefault.DecimalDefault,2), typeof(decimal))
						.SetValueFor("SETLAMT", Math.Round(NullDefault.DecimalDefault,2), typeof(decimal))
						.SetValueFor("VARIAMT", Math.Round(NullDefault.DecimalDefault,2), typeof(decimal))
						.SetValueFor("CUMVARIAMT", Math.Round(NullDefault.DecimalDefault,2), typeof(decimal))
						.SetValueFor("SETTLEMENTKEY", SettlementKey, typeof(int));
			}

			// The update targets the row by BillKey, so the key must already hold the bill's
			// stored key.
			insertSqlBuilder.Where.SetValueFor("BILLKEY", BillKey, typeof(int), false);
			
			return Result.Success;
		}

		/// <summary>
		///This method creates a Sql Builder for insert statement defined by the table structure
		/// Then fills in the data from IBill into table structure
		/// </summary>
		/// <returns></returns>
		private Result CreateBill()
		{
			// Shares the insert builder in the same way as UpdateBill, and also registers _pkBind
			// so that the generated key flows back into BillKey after insertion.
			var insertSqlBuilder = BuilderService.GetCreateBuilderFor<IBill>();

			if (insertSqlBuilder == null)
			{
				insertSqlBuilder = BuilderService.CreateInsertBuilderFor<IBill>();
				insertSqlBuilder.SetPkBindDelegate(_pkBind);
				insertSqlBuilder.AfterExecution += delegate(object source, SqlBuilderExecutionResultArgs args)
				{
					var failures = args.GetResultFailures<Bill>();

					foreach (var failure in failures)
					{
						ProcessLog.Publish(ProcessLog.BillRunLog,
															"Unable to create/update bill for " +
															failure.AssociatedObject.Account.AccountNumber + " due to an update/insert failure");

						BillGenerationContext.AddFailedBill(failure.AssociatedObject, failure.FailedResult);
					}

					var successfulObjects = args.GetSuccessfulObjects<Bill>();
					foreach (var bill in successfulObjects)
					{
						var saveResult = Result.Success;
						bill.BuilderService = BuilderService;
						saveResult += bill.SaveLineItems();
						if (saveResult.HasFailed)
						{
							BillGenerationContext.AddFailedBill(bill, saveResult);
						}
					}
				};
			}

			// The provider's SQL dialect is needed below to render the BILLNO expression.
			var provider = AccessUser.GetProvider();

			insertSqlBuilder.AssociateWith(this)
			.SetValueFor("ACCOUNTKEY", _account.AccountKey, typeof(int))
			.SetValueFor("BILLRUNKEY", _billType.ClonedBillRun.BillRunKey, typeof(int))
			.SetValueFor("BILLTYPEKEY", _billType.BillTypeKey, typeof(int))
			.SetValueFor("DUEDATE", DueDate, typeof(DateTime))
			.SetValueFor("DELINQUENTDATE", DelinquentDate, typeof(DateTime));

			if (ExtractDate != NullDefault.DateTimeDefault)
			{
				insertSqlBuilder.SetValueFor("EXTRACTDATE", ExtractDate, typeof(DateTime));
			}
			else
			{
				insertSqlBuilder.SetValueFor("EXTRACTDATE", DBNull.Value, typeof(DateTime));
			}

			insertSqlBuilder.SetValueFor("BILLDATE", _billType.ClonedBillRun.BillDate, typeof(DateTime));
			if (_billType.ClonedBillRun.RunType == BillRunType.PreviewReCalculate)
			{
				insertSqlBuilder.SetValueFor("BILLPERFRDATE", GetBillingPeriodFromDate(), typeof(DateTime));
				insertSqlBuilder.SetValueFor("BILLPERTODATE", GetBillingPeriodToDate(), typeof(DateTime));
			}
			else
			{
				insertSqlBuilder.SetValueFor("BILLPERFRDATE", BillFromDate, typeof(DateTime));
				insertSqlBuilder.SetValueFor("BILLPERTODATE", BillToDate, typeof(DateTime));
			}
			insertSqlBuilder.SetValueFor("PAYORDER", _billType.PaymentOrder, typeof(int));


			insertSqlBuilder.SetValueFor("PRINCIPALTOTALAMOUNT", PrincipalTotalAmount, typeof(decimal))
					.SetValueFor("DEPOSITLINEITEMSAMOUNT", LineItemList.CalculateDepositLineItemsAmount(_billType.ClonedBillRun.RunType), typeof(decimal))
					.SetValueFor("DISCOUNTLINEITEMSAMOUNT", LineItemList.CalculateDiscountLineItemsAmount(_billType.ClonedBillRun.RunType), typeof(decimal))
					.SetValueFor("PAYMENTLINEITEMSAMOUNT", LineItemList.CalculatePaymentLineItemsAmount(_billType.ClonedBillRun.RunType), typeof(decimal))
					.SetValueFor("PENALTYLINEITEMSAMOUNT", LineItemList.CalculatePenaltyLineItemsAmount(_billType.ClonedBillRun.RunType), typeof(decimal))
					.SetValueFor("ADJUSTMENTLINEITEMSAMOUNT", LineItemList.CalculateAdjustmentLineItemsAmount(_billType.ClonedBillRun.RunType), typeof(decimal));

			insertSqlBuilder.SetValueFor("DAYSRDS", 0, typeof(int));

			var isBillPaidValue = CheckBillIsPaid();
			insertSqlBuilder.SetValueFor("PAIDSTAT", isBillPaidValue, typeof(string));
			insertSqlBuilder.SetValueFor("PAIDDTTM", isBillPaidValue == "Y" ? DateTime.Now : (object)DBNull.Value, typeof(DateTime));

			insertSqlBuilder.SetValueFor("ADDBY", AccessUser.UserName, typeof(string));

			insertSqlBuilder.SetValueFor("PREVIOUSBILLKEY", PreviousBillKey, typeof(int));

			// Only preview re-calculations carry calculated discount and penalty values. Every
			// other insert writes the decimal default and null dates.
			if (_billType.ClonedBillRun.RunType == BillRunType.PreviewReCalculate)
			{
				insertSqlBuilder.SetValueFor("DISCEXPAMT", EarlyPayDiscountAmount, typeof(decimal));
				if (!EarlyPayDiscountDate.Equals(NullDefault.DateTimeDefault))
				{
					insertSqlBuilder.SetValueFor("DISCEXPDATE", EarlyPayDiscountDate, typeof(DateTime));
				}
				else
				{
					insertSqlBuilder.SetValueFor("DISCEXPDATE", DBNull.Value, typeof(DateTime));
				}
				insertSqlBuilder.SetValueFor("DEFERREDPENALTYAMOUNT", DeferredPenaltyAmount, typeof(decimal));
				if (!DeferredPenaltyDate.Equals(NullDefault.DateTimeDefault))
				{
					insertSqlBuilder.SetValueFor("DEFERREDPENALTYDATE", DeferredPenaltyDate, typeof(DateTime));
				}
				else
				{
					insertSqlBuilder.SetValueFor("DEFERREDPENALTYDATE", DBNull.Value, typeof(DateTime));
				}
			}
			else
			{
				insertSqlBuilder.SetValueFor("DISCEXPAMT", NullDefault.DecimalDefault, typeof(decimal));
				insertSqlBuilder.SetValueFor("DISCEXPDATE", DBNull.Value, typeof(DateTime));
				insertSqlBuilder.SetValueFor("DEFERREDPENALTYAMOUNT", NullDefault.DecimalDefault, typeof(decimal));
				insertSqlBuilder.SetValueFor("DEFERREDPENALTYDATE", DBNull.Value, typeof(DateTime));
			}

			insertSqlBuilder.SetValueFor("ESTIMATEFLAG", IsEstimated ? "Y" : "N", typeof(string));

			// INTERIMFLAG follows the run type (FinalBill), while FINALBILLFLAG below follows the
			// account status "F". The two can differ.
			insertSqlBuilder.SetValueFor("INTERIMFLAG", _billType.ClonedBillRun.RunType == BillRunType.FinalBill ? "Y" : "N", typeof(string))
					.SetValueFor("CALCULATEDFLAG", "Y", typeof(string))
					.SetValueFor("COLLKEY", 1, typeof(int))
					.SetValueFor("CONCCRED", 1, typeof(int))
					.SetValueFor("LIENKEY", 1, typeof(int))
					.SetValueFor("ACCTBALCALCFLAG", "Y", typeof(string))
					.SetValueFor("INSTTOTAMT", Math.Round(NullDefault.DecimalDefault, 2), typeof(decimal))
					.SetValueFor("INSTNO", NullDefault.DecimalDefault, typeof(decimal))
					.SetValueFor("BILLADJAMT", Math.Round(NullDefault.DecimalDefault, 2), typeof(decimal))
					.SetValueFor("ENTNO", NullDefault.DecimalDefault, typeof(decimal))

					.SetValueFor("CREATEDDTTM", _billType.ClonedBillRun.BillGenerateDate, typeof(DateTime));
			

		 	// A reversed bill key is written only for cancel-rebill runs.
		 	if (_billType.ClonedBillRun.IsCancelReBill)
			{
				insertSqlBuilder.SetValueFor("REVERSEDBILLKEY", _billType.ClonedBillRun.ReversedBillKey, typeof(int));
			}

			insertSqlBuilder.SetValueFor("POSTEDFLAG", "N", typeof(string));
			insertSqlBuilder.SetValueFor("NOBILLFLAG", _noBillFlag, typeof(string));
			//Set the finalBillFlag to Y if the account is Final.

			var finalBillFlag = "N";
			if (Account.AccountStatus.Equals("F"))
			{
				finalBillFlag = "Y";
			}
			insertSqlBuilder.SetValueFor("FINALBILLFLAG", finalBillFlag, typeof(string));

			insertSqlBuilder.SetValueFor("BATCHIDENTIFIER", _batchIdentifier, typeof(int));
			insertSqlBuilder.SetValueFor("CREDITFLAG", HasCredit ? "Y" : "N", typeof(string));

			// BILLNO is set as a literal SQL expression, rendered by the provider's dialect for
			// the current identity value of the BILLING BILL table, rather than as a bound value.
			insertSqlBuilder.SetLiteralValueFor("BILLNO", provider.Dialect.RenderIdentityCurrentValueExpression("BILLING", "BILL"));
			// Unlike UpdateBill, no else branch exists, so these columns are simply left out of
			// the insert when the switch is off.
			if (HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.ENHANCED_METERED_USAGE_ANALYSIS))
			{
				insertSqlBuilder.SetValueFor("BUDGETBILLINGPLANKEY", BudgetBillingPlanKey, typeof(int))
						.SetValueFor("ACTUALAMT", ActualAmount, typeof(decimal))
						.SetValueFor("SETLAMT", SettlementAmount, typeof(decimal))
						.SetValueFor("VARIAMT", VarianceAmount, typeof(decimal))
						.SetValueFor("CUMVARIAMT", CumulativeVariance, typeof(decimal))
						.SetValueFor("SETTLEMENTKEY", SettlementKey, typeof(int));
			}
			return Result.Success;
		}

		/// <summary>
		/// Returns "Y" only when every entry is a non-null paid line item, because null entries
		/// count as unpaid. An empty list gives 0 == 0 and therefore "Y".
		/// </summary>
		private string CheckBillIsPaid()
		{
			var isBillPaidValue = "N";

			int count = 0;

			foreach (var lineItem in LineItemList)
			{
				if (lineItem != null)
				{
					if (lineItem.IsPaid)
					{
						count++;
					}
				}
			}

			if (count == LineItemList.Count)
			{
				isBillPaidValue = "Y";
			}

			return isBillPaidValue;
		}

		/// <summary>
		/// Orders by CalculationOrder. LINQ's OrderBy is stable, so items with equal order keep the
		/// order in which they were found eligible.
		/// </summary>
		public IEnumerable<BaseLineItem> EligibleLineItems
		{
			get
			{
				return _eligibleLineItems.OrderBy(x => x.CalculationOrder);
			}
		}
		/// <summary>
		/// Runs from the after-execution handler once the bill row exists. Line items are first
		/// screened for exceptions, then saved in calculation order, stopping at the first failure.
		/// </summary>
		private Result SaveLineItems()
		{
			var result = EvaluateUserExceptionsForLineItem();
			//Bill is not user exception or Bill is user exception but severity level 2
			if (result.IsSuccess)
			{
				foreach (BaseLineItem lineItem in this.EligibleLineItems)
				{
					lineItem.BuilderService = BuilderService;
					result += lineItem.SaveLineItem();
					if (result.HasFailed)
					{
						break;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Evaluates each line item, unless it is marked to skip evaluation, and checks the shared
		/// line-item exception flag. A flagged item has its exception insert query run and is
		/// logged and excluded. Every other item is added to _eligibleLineItems.
		/// </summary>
		private Result EvaluateUserExceptionsForLineItem()
		{
			var result = Result.Success;

			foreach (BaseLineItem lineItem in LineItemList)
			{
				if (!lineItem.SkipEvaluatingUserException)
				{
					result += this.BillTypeUserException.EvaluateException(this, this.IsMinimumChargeApplied, true, lineItem);
				}
				if (this.BillTypeUserException.IsLineItemException)
				{
					//saving line item Info to buffer tables for bill associated with line item
					result += DatabaseOperations.ExecuteNonSelectQuery(this.BillTypeUserException.ExceptionInsertQuery, AccessUser);

					ProcessLog.Publish(ProcessLog.BillRunLog, "Can't save LineItem due to Level Two Exception for Account:" +
															this.Account.AccountNumber + " LineItem: " + lineItem.PrintText);

					// The flag lives on the shared BillTypeUserException, so it is reset here to
					// stop one item's exception from excluding the next item.
					this.BillTypeUserException.IsLineItemException = false;

				}
				else
				{
					_eligibleLineItems.Add(lineItem);
				}
			}
			return result;
		}

		/// <summary>
		/// Evaluates the bill as a whole. Any user exception above Warning severity has its
		/// exception insert query run, and Abortive severity is also logged. NoBill severity, or
		/// the account proxy's DoNotSendBills being "Y", sets _noBillFlag.
		/// </summary>
		private Result EvaluateUserExceptionsForBill()
		{
			var result = Result.Success;

			result += this.BillTypeUserException.EvaluateException(this, this.IsMinimumChargeApplied, false, null);

			// Warnings are not written to the exception tables. Only higher severities run the
			// insert query.
			if (IsUserException && this.BillTypeUserException.UserException.IsEvaluatedSeverityLevel != UserExceptionSeverityLevel.Warning)
			{
				//saving bill Info to buffer tables for bill associated with line item
				result += DatabaseOperations.ExecuteNonSelectQuery(this.BillTypeUserException.ExceptionInsertQuery, AccessUser);

				if (this.BillTypeUserException.UserException.IsEvaluatedSeverityLevel == UserExceptionSeverityLevel.Abortive)
				{
					ProcessLog.Publish(ProcessLog.BillRunLog, "Can't save Bill due to Level One Exception for Account:" +
															this.Account.AccountNumber);
				}
			}
			//if bill user exception severity level is No Bill (4) or do not send flag is true then bill will not be printed
			if (this.BillTypeUserException.UserException.IsEvaluatedSeverityLevel == UserExceptionSeverityLevel.NoBill
					|| this.Account.GetAccountProxy().DoNotSendBills == "Y")
			{
				_noBillFlag = "Y";
			}

			return result;
		}

		#endregion

		#region TypeConverter Overrides

		/// <summary>
		/// Lets TypeDescriptor-based code, and ToType below, recognise IBill as a supported target.
		/// </summary>
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			if (destinationType == typeof(IBill))
			{
				return true;
			}
			else
			{
				return base.CanConvertTo(context, destinationType);
			}
		}

		/// <summary>
		/// Builds a new IBill component from this bill's current state. The period dates come from
		/// the getters, not from BillFromDate and BillToDate, and those getters can set the
		/// service-date flags as a side effect. BillNumber is BillKey rendered as text.
		/// </summary>
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(IBill))
			{
				var busObj = ServerApplication.NewComponent<IBill>();
				busObj.BillRun.BillRunKey = _billType.ClonedBillRun.BillRunKey;
				busObj.Account.AccountKey = Account.AccountKey;
				busObj.BillType.BillTypeKey = BillType.BillTypeKey;
				busObj.DueDate = DueDate;
				busObj.DelinquentDate = DelinquentDate;
				busObj.ExtractDate = ExtractDate;
				busObj.BillDate = _billType.ClonedBillRun.BillDate;
				busObj.BillingPeriodFromDate = GetBillingPeriodFromDate();
				busObj.BillingPeriodToDate = GetBillingPeriodToDate();

				busObj.PaymentOrder = _billType.PaymentOrder;
				busObj.PrincipalLineItemsAmount = PrincipalTotalAmount;
				busObj.DepositLineItemsAmount = LineItemList.CalculateDepositLineItemsAmount(_billType.ClonedBillRun.RunType);
				busObj.DiscountLineItemsAmount = LineItemList.CalculateDiscountLineItemsAmount(_billType.ClonedBillRun.RunType);
				busObj.PaymentLineItemsAmount = LineItemList.CalculatePaymentLineItemsAmount(_billType.ClonedBillRun.RunType);
				busObj.PenaltyLineItemsAmount = LineItemList.CalculatePenaltyLineItemsAmount(_billType.ClonedBillRun.RunType);
				busObj.AdjustmentLineItemsAmount = LineItemList.CalculateAdjustmentLineItemsAmount(_billType.ClonedBillRun.RunType);

				// The Days between readings calculation
				busObj.DaysBetweenReadings = 0;

				busObj.IsPaid = CheckBillIsPaid() == "Y";

				busObj.AddedBy = AccessUser.UserName;

				busObj.PreviousBill.BillKey = PreviousBillKey;

				// Discount and penalty values are copied only for preview re-calculations,
				// matching what CreateBill and UpdateBill write.
				if (_billType.ClonedBillRun.RunType == BillRunType.PreviewReCalculate)
				{
					busObj.DiscountExpireAmount = EarlyPayDiscountAmount;
					busObj.DiscountExpireDate = EarlyPayDiscountDate;
					busObj.DeferredPenaltyAmount = DeferredPenaltyAmount;
					busObj.DeferredPenaltyDate = DeferredPenaltyDate;
				}

				busObj.IsEstimated = IsEstimated;
				busObj.IsInterim = _billType.ClonedBillRun.RunType == BillRunType.FinalBill;
				busObj.IsCalculated = "Y";
				busObj.Collections = 1;
				busObj.ConcessionCreditSum = 1;
				busObj.AreAccountBalancesCalculated = true;

				busObj.CreatedDateTime = _billType.ClonedBillRun.BillGenerateDate;
				if (_billType.ClonedBillRun.IsCancelReBill)
				{
					busObj.ReversedBill = _billType.ClonedBillRun.ReversedBillKey;
				}

				busObj.IsPosted = false;


				busObj.IsFinalBill = Account.AccountStatus == "F";
				busObj.BatchIdentifier = _batchIdentifier;


				busObj.HasCredit = HasCredit;

				busObj.BillKey = BillKey;
				busObj.BillNumber = BillKey.ToString();

				busObj.CumulativeVarianceAmount = CumulativeVariance;
				busObj.VarianceAmount = VarianceAmount;
				busObj.ActualAmount = ActualAmount;
				busObj.BudgetBillingPlan.BudgetBillingPlanKey = BudgetBillingPlanKey;
				return busObj;
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}

		#endregion

		#region IConvertible Related interface Methods
		/// <summary>
		/// Only ToString and ToType do any work. Every other conversion throws
		/// NotSupportedException.
		/// </summary>
		public TypeCode GetTypeCode()
		{
			return TypeCode.Object;
		}

		public bool ToBoolean(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public byte ToByte(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public char ToChar(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public DateTime ToDateTime(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public decimal ToDecimal(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public double ToDouble(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public short ToInt16(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public int ToInt32(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public long ToInt64(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public sbyte ToSByte(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public float ToSingle(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// The format provider is ignored.
		/// </summary>
		public string ToString(IFormatProvider provider)
		{
			return base.ToString();
		}

		/// <summary>
		/// The base CanConvertTo and ConvertTo overloads dispatch to the virtual overrides above.
		/// So ToType(typeof(IBill)) returns a new IBill, while an unsupported type throws
		/// NotSupportedException.
		/// </summary>
		public object ToType(Type conversionType, IFormatProvider provider)
		{
			if (base.CanConvertTo(conversionType))
			{
				return base.ConvertTo(this, conversionType);
			}
			else
			{
				throw new NotSupportedException();
			}
		}

		public ushort ToUInt16(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public uint ToUInt32(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public ulong ToUInt64(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
