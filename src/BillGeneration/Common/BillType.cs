/*
 * Holds one bill type's settings and the per-type modules a bill run needs: surcharges, user
 * exception codes split into bill-level and line-item-level sets, lazily loaded messages, and a
 * cache of line item setups. The constructor only stores the run and key and creates the surcharge
 * list and cache; LoadBillTypeModules must be called afterwards to load surcharges and exception
 * codes. Further methods read payment and penalty amounts from the database, compute the
 * discount/penalty amount through a line item setup, and shift service begin and end dates
 * according to IncludeServiceDates.
 */
using System;
using System.Collections;
using System.Data;
using Welririx.Billing.BatchProcesses.BillGeneration.LineItems.Special;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Business;
using Welririx.Resources.RateTable;
using Welririx.Core;
using Welririx.Core.Data;
using Welririx.Billing.BillingCommon;
using Welririx.Core.Data.Provider.Dialect;
using Welririx.Core.AccessControl;
using Welririx.Core.Security;
using Welririx.Billing.BillingCommon.Cache;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Common
{
    public class BillType : IServiceDatesForBillType
    {
        #region Properties

        private readonly IBillRun _clonedBillRun;
        private readonly SurchargeDiscountList _surchargeList;
        IBillTypeMessagesSetupCollection _messages = null;
        readonly LineItemSetupCache _loadedLineItemSetups; //Line item setups loaded for this bill type.

        /// <summary>
        /// Resolved on each access from the current user's provider, not from the run's user info.
        /// </summary>
        protected Dialect Dialect
        {
            get
            {
                return UserSecurityService.CurrentUser.GetProvider().Dialect;
            }
        }

        public IBillRun ClonedBillRun
        {
            get { return _clonedBillRun; }
        }

        public SurchargeDiscountList Surcharges
        {
            get { return _surchargeList; }
        }

        /// <summary>
        /// Loaded on first read for the run's billing period; a failed load throws ResultException
        /// to the caller.
        /// </summary>
        public IBillTypeMessagesSetupCollection Messages
        {
            get
            {
                if (null == _messages)
                {
                    var result = GetMessages(ref _messages);
                    if (result.HasFailed) throw new ResultException(result);
                }

                return _messages;
            }
        }

        public LineItemSetupCache LoadedLineItemSetups
        {
            get { return _loadedLineItemSetups; }
        }

        private readonly int _billTypeKey;
        public int BillTypeKey { get { return _billTypeKey; } }
        public int PaymentOrder { get; set; }
        public int ConditionFormulaKey { get; set; }
        public TrackReadingsBilledBy TrackReadingsBilledBy { get; set; }
        public int DueDateFormulaKey { get; set; }
        public int DueDateDays { get; set; }
        public int DelinquencyDateFormulaKey { get; set; }
        public int DelinquencyDateDays { get; set; }
        public bool IsDynamicBillingPeriod { get; set; }
        public IncludeServiceDates IncludeServiceDates { get; set; }
        public DiscountPenaltyType DiscountPenaltyType { get; set; }
        public int DiscountPenaltyDays { get; set; }
        public int DiscountPenaltyDaysFormulaKey { get; set; }
        public decimal DiscountPenaltyValue { get; set; }
        public int DiscountPenaltyLineItemSetupKey { get; set; }
        public string BillTypeName { get; set; }

        public bool IsUseWinterAverageUsageOnly { get; set; }

        /// <summary>
        /// Bill-level exception codes, null until LoadBillTypeModules fills them.
        /// </summary>
        IBatchProcessExceptionCollection _processExceptionCollection;

        public IBatchProcessExceptionCollection ProcessExceptionCollection
        {
            get { return _processExceptionCollection; }
        }

        /// <summary>
        /// Line-item-level exception codes, null until LoadBillTypeModules fills them.
        /// </summary>
        IBatchProcessExceptionCollection _processLIExceptionCollection;

        public IBatchProcessExceptionCollection ProcessLIExceptionCollection
        {
            get { return _processLIExceptionCollection; }
        }

        #endregion Properties

        #region Methods
        /// <summary>
        /// Creates a messages component and loads the setups for this key between the run's billing
        /// period from and to dates.
        /// </summary>
        private Result GetMessages(ref IBillTypeMessagesSetupCollection messages)
        {
            var result = Result.Success;
            messages = ServerApplication.NewComponent<IBillTypeMessagesSetupCollection>();
            result += messages.LoadBillTypeMessagesSetupCollection(this.BillTypeKey,
                                                                   _clonedBillRun.BillingPeriodFromDate,
                                                                   _clonedBillRun.BillingPeriodToDate);
            return result;
        }
        #endregion Methods

        #region Constructor

        /// <summary>
        /// The surcharge list is given this instance, tying surcharges to this type; nothing is
        /// read from the database here.
        /// </summary>
        public BillType(IBillRun clonedBillRun, int billTypeKey)
        {
            _clonedBillRun = clonedBillRun;
            _billTypeKey = billTypeKey;
            _surchargeList = new SurchargeDiscountList(this);
            _loadedLineItemSetups = new LineItemSetupCache();
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Results add up, so a failure in one load does not stop the next; bill-level severities
        /// and line-item severities go into separate collections.
        /// </summary>
        public Result LoadBillTypeModules()
        {
            var result = Result.Success;
            result += Surcharges.LoadSurcharges();
            result += LoadUserExceptionCodes(ref _processExceptionCollection,
                                            new[]{UserExceptionSeverityLevel.BillIneligible,
                                                    UserExceptionSeverityLevel.CancelInvoice,
                                                    UserExceptionSeverityLevel.StopProcessing});

            result += LoadUserExceptionCodes(ref _processLIExceptionCollection,
                                             new[] { UserExceptionSeverityLevel.LineItemIneligible });

            return result;
        }

        /// <summary>
        /// Loads only when the passed reference is null, so a second call on an already filled
        /// field changes nothing and returns success. Codes are loaded for the billing process type
        /// as of today's date.
        /// </summary>
        public Result LoadUserExceptionCodes(ref IBatchProcessExceptionCollection processExceptioncodes,
                UserExceptionSeverityLevel[] severitylevels)
        {
            var result = Result.Success;
            if (processExceptioncodes == null)
            {
                processExceptioncodes =
                            ServerApplication.NewComponent("Welririx.Core.BatchProcessing.BatchProcessExceptionCollection",
                            ClonedBillRun.UserInfo) as IBatchProcessExceptionCollection;

                if (null != processExceptioncodes)
                {
                    result += processExceptioncodes.LoadUserExceptionCodesForProcess(BillTypeKey, UserExceptionProcessType.Billing, ServerApplication.GetDateToday(), severitylevels);
                }
                else
                {
                    // A component that cannot be created as IBatchProcessExceptionCollection
                    // leaves the reference null and returns an error.
                    result += new Result(this, (long)StandardResultCode.UnableToLoadComponent, ResultSeverity.Error,
                        "Unable to Load Component UserException in BRUtilityBill:EvaluateException(). ");
                }
            }
            return result;
        }

        /// <summary>
        /// Looks up the setup by DiscountPenaltyLineItemSetupKey in the cache; DiscountPenaltyValue
        /// is updated only when the lookup and the calculation both succeed, otherwise it keeps its
        /// previous value.
        /// </summary>
        public Result GetDiscountPenaltyValue(Account account)
        {
            var result = Result.Success;
            ILineItemSetup lineItemSetup;
            result += _loadedLineItemSetups.TryGetValue(this.DiscountPenaltyLineItemSetupKey, ClonedBillRun.UserInfo,
                                                       out lineItemSetup);

            decimal amount = 0;
            if (result.IsSuccess && null != lineItemSetup)
            {
                ArrayList calculationDetailParameter = new CalculationDetailParameters();
                var serviceBeginDate = NullDefault.DateTimeDefault;
                // Only generation runs pass the billing period start; every other run type passes
                // the default date.
                switch (this.ClonedBillRun.RunType)
                {
                    case BillRunType.Generation:
                        serviceBeginDate = ClonedBillRun.BillingPeriodFromDate;
                        break;
                }

                result += lineItemSetup.CalculateAccountChargeAmount(BillGenerationContext.RateTableData,
                                                                     serviceBeginDate, account.AccountKey, account.GetAccountProxy(),
                                                                     0, "",
                                                                     ref calculationDetailParameter, ref amount);

                if (result.IsSuccess)
                {
                    DiscountPenaltyValue = amount;
                }
            }

            return result;
        }


        /// <summary>
        /// The query negates the stored amount, e.g. a stored -50 yields 50; with no row
        /// paymentApplied keeps its incoming value. The value passes through double before decimal.
        /// </summary>
        public Result GetPaymentAppliedAmount(int paymentKey, ref decimal paymentApplied, IAccessUser accessUser)
        {
            var result = Result.Success;

            var parameters = new DBParameterCollection { new DBParameter("@PaymentKey", paymentKey, DbType.Int32) };
            const string qry = "select -1 * amount from billing.payment where paykey=@PaymentKey";

            var data = new DataSet();
            result += DatabaseOperations.ExecuteSelectQuery(qry, parameters, accessUser, ref data);

            if (result.IsSuccess && data != null && data.Tables.Count > 0 && data.Tables[0].Rows.Count > 0)
            {
                paymentApplied = (decimal)Converter.CastToDouble(data.Tables[0].Rows[0][0]);
            }

            return result;
        }

        /// <summary>
        /// Same lookup as the applied amount but without negation, e.g. a stored -50 yields -50.
        /// </summary>
        public Result GetPaymentReversalAmount(int paymentKey, IAccessUser accessUser, ref decimal reversalApplied)
        {
            var result = Result.Success;

            var parameters = new DBParameterCollection { new DBParameter("@PaymentKey", paymentKey, DbType.Int32) };
            const string qry = "select amount from billing.payment where paykey=@PaymentKey";

            var data = new DataSet();
            result += DatabaseOperations.ExecuteSelectQuery(qry, parameters, accessUser, ref data);

            if (result.IsSuccess && data != null && data.Tables[0].Rows.Count > 0)
            {
                reversalApplied = (decimal)Converter.CastToDouble(data.Tables[0].Rows[0][0]);
            }
            return result;
        }

        /// <summary>
        /// Sums penalty plus interest over the rows for this penalty and account, with null columns
        /// counted as 0 through the dialect.
        /// </summary>
        public Result GetPenaltyAppliedAmount(int penaltyKey, int accountKey, ref decimal penaltyApplied,
                                                      IAccessUser accessUser)
        {
            var result = Result.Success;

            var parameters = new DBParameterCollection
                                         {
                                             new DBParameter("@PenaltyKey", penaltyKey, DbType.Int32), 
                                             new DBParameter("@AccountKey", accountKey, DbType.Int32)
                                         };

            var qry = @"
SELECT SUM( " + Dialect.RenderNullExpression("PenaltyAmount", 0) + " + " + Dialect.RenderNullExpression("InterestAmount", 0) + @")
FROM BILLING.LINEITEMPENALTY
WHERE LINEITEMPENALTY.Penaltykey=@PenaltyKey 
AND LINEITEMPENALTY.AccountKey=@AccountKey";

            var data = new DataSet();
            result += DatabaseOperations.ExecuteSelectQuery(qry, parameters, accessUser, ref data);

            if (result.IsSuccess && data != null && data.Tables.Count > 0 && data.Tables[0].Rows.Count > 0)
            {
                penaltyApplied = (decimal)Converter.CastToDouble(data.Tables[0].Rows[0][0]);
            }

            return result;
        }

        /// <summary>
        /// IncludeServiceDates says which boundary days count: None trims both, Start trims only
        /// the end, Stop trims only the begin, each only when its flag is set. E.g. day 1 to day 31
        /// under None with both flags becomes day 2 to day 30; any other value leaves both dates
        /// unchanged.
        /// </summary>
        public void ModifyDatesForServiceStartStop(ref DateTime beginDate, ref DateTime endDate, bool useServiceStart, bool useServiceStop)
        {
            switch (this.IncludeServiceDates)
            {
                case IncludeServiceDates.None:
                    if (useServiceStart)
                    {
                        beginDate = beginDate.AddDays(1);
                    }

                    if (useServiceStop)
                    {
                        endDate = endDate.AddDays(-1);
                    }
                    break;
                case IncludeServiceDates.Start:
                    if (useServiceStop)
                    {
                        endDate = endDate.AddDays(-1);
                    }
                    break;
                case IncludeServiceDates.Stop:
                    if (useServiceStart)
                    {
                        beginDate = beginDate.AddDays(1);
                    }
                    break;
            }
        }

        #endregion
    }
}
