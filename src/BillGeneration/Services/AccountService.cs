/*
 * Models one billable service on an account, with subclasses refining how it loads and prices.
 * Load fills the service's settings from an activity row. CalculateAccountServiceRate then gathers
 * unbilled meter readings for meter-based services. LoadRateTableParams fills the shared
 * BillGenerationContext.RateTableData, including the service-day count, before the protected
 * charge methods hand that data to the line item setup. The line item setup writes the
 * minimum-charge flag, usage, amount and calculation details back into this object's fields by
 * reference. Save records tracked reads, and TotalBillableUsage is kept on a cached proxy found by
 * AccountServiceKey.
 */
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Core;
using System;
using System.Collections;
using System.Data;
using System.Linq;
using Converter = Welririx.Core.Converter;
using Welririx.Billing.BillingCommon;
using Welririx.Resources.RateTable;
using NullDefault = Welririx.Core.Business.NullDefault;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Services
{
    /// <summary>
    /// Master class for all account services
    /// </summary>
    public abstract class AccountService
    {
       
        /// <summary>
        /// This flag, the line item amount, the line item usage and the calculation detail list are
        /// passed by ref to the line item setup, so each charge calculation overwrites them in
        /// place.
        /// </summary>
        private bool _minChargeApplied = NullDefault.BoolDefault;

        private decimal _lineItemAmount = NullDefault.DecimalDefault;
        private double _lineItemUsage = NullDefault.DoubleDefault;
        private readonly Account _account;
        private readonly ServiceMeterReading _serviceMeterReading;

        private ILineItemSetup _lineItemSetup;
        private int _accountServiceKey;
        private readonly ServiceDefinitionAssetType _assetType;
        /// <summary>
        /// Set only in the constructor, from the asset type; it decides whether readings are
        /// processed, tracked reads are saved and readiness is checked.
        /// </summary>
        private readonly bool _isMeterBased = NullDefault.BoolDefault;
        private ArrayList _calcDetailParams;
        private double _consumptionPercentage;

        public Account Account
        {
            get { return _account; }
        }

        public ServiceMeterReading ServiceMeterReading
        {
            get { return _serviceMeterReading; }
        }

        public ILineItemSetup LineItemSetup
        {
            get { return _lineItemSetup; }
            set { _lineItemSetup = value; }
        }

        public int AccountServiceKey
        {
            get { return _accountServiceKey; }
            set { _accountServiceKey = value; }
        }

        public int AddressServicekey { get; set; }

        public DateTime ServiceStartDate { get; set; }

        public DateTime ServiceStopDate { get; set; }

        public DateTime ServiceSuspendFromDate { get; set; }

        public DateTime ServiceSuspendToDate { get; set; }

        public ServiceDefinitionAssetType AssetType
        {
            get { return _assetType; }
        }

        /// <summary>
        /// Not stored here: every get and set goes through GetAccountServiceProxy, so a cache
        /// lookup failure surfaces as a ResultException from this property.
        /// </summary>
        public double TotalBillableUsage
        {
            get
            {
                return GetAccountServiceProxy().TotalBillableUsage;
            }
            set
            {
                GetAccountServiceProxy().TotalBillableUsage = value;
            }
        }

        public bool IsBillImperviousAreaOnly { get; set; }

        public bool IsDoNotProrateMoveInFlag { get; set; }

        public bool HasNegativeUsage { get; set; }

        public bool MinChargeApplied
        {
            get { return _minChargeApplied; }
            set { _minChargeApplied = value; }
        }

        public decimal LineItemAmount
        {
            get { return _lineItemAmount; }
            set { _lineItemAmount = value; }
        }

        public double LineItemUsage
        {
            get { return _lineItemUsage; }
            set { _lineItemUsage = value; }
        }

        public double LowestReading { get; set; }

        public double LowestBillableUsage { get; set; }

        public ArrayList CalcDetailParams
        {
            get { return _calcDetailParams; }
            set { _calcDetailParams = value; }
        }

        public double ConsumptionPercentage
        {
            // A zero value, whether never loaded or loaded as zero, is replaced with 100 and
            // stored, so a service with no percentage counts as full consumption.
            get
            {               
                if(_consumptionPercentage == 0)
                {
                    _consumptionPercentage = 100;
                }
                return _consumptionPercentage;
            }
        }

        public bool IsMeterBased
        {
            get { return _isMeterBased; }
        }

        /// <summary>
        /// Gets or sets the effective date value from AccountBasedUsageSetup based on service dates.
        /// </summary>
        public DateTime EffectiveDate { get; set; }
        
        /// <summary>
        /// Gets or sets the expire date value from AccountBasedUsageSetup based on the service dates.
        /// </summary>
        public DateTime ExpireDate { get; set; }

        /// <summary>
        /// Returns a flag that indicates if the account service is ready to bill or not
        /// </summary>
        public bool IsReadyToBill
        {
            // Services that are not meter based are always ready, and meter-based ones are blocked
            // only when their setup is MeterABO and no unbilled readings were found. For
            // meter-based services the line item setup and the unbilled readings array must be set
            // before this is read.
            get
            {
                return !_isMeterBased
                       || (_lineItemSetup.ServiceBasedTypeIndicator != LineItemSetupSrvBasedOption.MeterABO
                           || this.ServiceMeterReading.UnbilledMeterReadings.Length > 0);
            }
        }

        public bool IsForOwners { get; set; }

        public bool IsForTenants { get; set; }

        public string Occupant { get; set; }

        public bool IsWinterAveraging { get; set; }

        public double WinterAverage { get; set; }

        public double AverageAnnualConsumption { get; set; }

        #region Enhancements in UniqueBillsWoMeter Project
        public DateTime SuspendFromDate { get; set; }
        public DateTime SuspendToDate { get; set; }

        /// <summary>
        /// The percentage of impervious area of a stormwater assessed property
        /// </summary>
        public double ImperviousPercentage { get; set; }
        #endregion

        #region Constructor

        /// <summary>
        /// The meter reading helper is given this instance, and the calculation detail list starts
        /// as a new CalculationDetailParameters. Any asset type other than the three listed leaves
        /// the service non-meter-based.
        /// </summary>
        protected AccountService(Account account, ServiceDefinitionAssetType assetType, ILineItemSetup lineItemSetup)
        {
            _account = account;
            _assetType = assetType;
            _lineItemSetup = lineItemSetup;
            _serviceMeterReading = new ServiceMeterReading(this);

            _calcDetailParams = new CalculationDetailParameters();

            switch (assetType)
            {
                case ServiceDefinitionAssetType.Water:
                case ServiceDefinitionAssetType.Stormwater:
                case ServiceDefinitionAssetType.Waste :
                    _isMeterBased = true;
                    break;
            }
        }
        #endregion

        #region Virtual Methods

        /// <summary>
        /// Load AccountService Data
        /// </summary>
        /// <param name="activity">Activity</param>
        /// <returns>Result</returns>
        public virtual Result Load(DataRow activity)
        {
            //Set AccountServiceKey
            AccountServiceKey = Converter.CastToInt(activity["AccountServiceKey"]);

            //Set Service AddressKey
            AddressServicekey = Converter.CastToInt(activity["AddressServiceKey"]);

            //Set service start and stop dates
            ServiceStartDate = HelperMethods.ParseDateTimeValue(activity["ServiceStartDate"]);
            // Stop and suspend dates may be absent; the day calculations below treat
            // NullDefault.DateTimeDefault as "not set".
            ServiceStopDate = HelperMethods.ParseDateTimeValue(activity["ServiceStopDate"]);

            //Set service suspend dates
            ServiceSuspendFromDate = HelperMethods.ParseDateTimeValue(activity["SuspendFromDate"]);
            // The suspend columns are read again further down into SuspendFromDate and
            // SuspendToDate, so both property pairs start with the same values.
            ServiceSuspendToDate = HelperMethods.ParseDateTimeValue(activity["SuspendToDate"]);

            //Set Impervious Flag
            IsBillImperviousAreaOnly = Converter.StringToBoolean((Converter.CastToString(activity["ImperviousAreaOnlyFlag"])));

            //Setting Do Not Prorate Move In Flag.
            IsDoNotProrateMoveInFlag = Converter.StringToBoolean((Converter.CastToString(activity["DoNotProrateMoveInFlag"])));

            //Set Customer consumption percentage
            _consumptionPercentage = Converter.CastToDouble(activity["CONSUMPTIONPERCENTAGE"]);

            //Check if chargeToKey is owner or tenant
            IsForOwners = Converter.StringToBoolean((Converter.CastToString(activity["OwnerFlag"])));
            IsForTenants = Converter.StringToBoolean((Converter.CastToString(activity["TenantFlag"])));
            // Trimmed and upper-cased so later comparisons don't depend on padding or case.
            Occupant = Converter.CastToString(activity["Occupant"]).Trim().ToUpper();


            //Decision Winter water data load
            IsWinterAveraging = Converter.StringToBoolean((Converter.CastToString(activity["WinterAvgFlag"])));
            WinterAverage = Converter.CastToDouble(activity["WinterAvg"]);
            // The winter and annual average columns are read whether or not winter averaging is
            // flagged.
            AverageAnnualConsumption = Converter.CastToDouble(activity["AACMonthlyAverage"]);

            #region Enhancements in UniqueBillsWoMeter Project

            //Set suspend dates
            SuspendFromDate = HelperMethods.ParseDateTimeValue(activity["SuspendFromDate"]);
            // These repeat the suspend dates read above; the day counts below use
            // ServiceSuspendFromDate and ServiceSuspendToDate.
            SuspendToDate = HelperMethods.ParseDateTimeValue(activity["SuspendToDate"]);
            ImperviousPercentage = Converter.CastToDouble(activity["ImperviousPercentage"]);

            #endregion

            return Result.Success;
        }

        /// <summary>
        /// Calculates the charge amount for all services (meter base/flat rate)
        /// </summary>
        /// <param name="accountActivityRow">account activity row</param>
        /// <param name="bill">Bill details</param>
        /// <returns>Result</returns>
        public virtual Result CalculateAccountServiceRate(DataRow accountActivityRow, Bill bill)
        {
            Result result = Result.Success;
            // For meter-based services, reading results are added into the returned Result rather
            // than thrown, and their meter sizes are shared through the global rate table data.
            if (_isMeterBased)
            {
                result += this.ServiceMeterReading.ProcessUnbilledMeterReadings(bill);
                BillGenerationContext.RateTableData.MeterSizes = this.ServiceMeterReading.MeterSizes;
            }
            else
            {
                // Rate table data is shared across services, so clearing it keeps an earlier
                // service's meter sizes out of a flat-rate calculation.
                BillGenerationContext.RateTableData.MeterSizes.Clear();
            }

            return result;
        }

        /// <summary>
        /// Savse the account service.
        /// </summary>
        /// <param name="lineItemKey">Line Item Key</param>
        /// <param name="bill">Bill details</param>
        /// <returns>Result</returns>
        public virtual Result Save(long lineItemKey, Bill bill)
        {
            Result result = Result.Success;

            // Tracked reads are written only for meter-based services whose setup is MeterABO; any
            // other service saves nothing here and returns success.
            if (this.ServiceMeterReading != null && _isMeterBased == true && (LineItemSetup.ServiceBasedTypeIndicator == LineItemSetupSrvBasedOption.MeterABO))
            {
                result += this.ServiceMeterReading.CreateTrackedReads(lineItemKey, bill);
            }

            return result;
        }

        public Result GetUnbilledMeterReadings(IBillRun clonedBillRun, DataSet meterReadings, DateTime billToDate)
        {
            Result result = Result.Success;
            try
            {
                // Readings are loaded only when the bill run holds a licence for this asset type,
                // or when the service bills impervious area only. Otherwise UnbilledMeterReadings
                // keeps its previous value.
                if (clonedBillRun.HasAssetLicense(this.AssetType) || this.IsBillImperviousAreaOnly)
                {
                    // For example, account 12 with service 34 gives "AccountKey=12 AND
                    // AccountServiceKey=34" as the row filter.
                    string expression = "AccountKey=" + this.Account.AccountKey + " AND " +
                                                "AccountServiceKey=" + this.AccountServiceKey;

                    // The table is looked up by the asset type's name, so the data set must
                    // contain a table with that exact name; impervious-area rows are in the
                    // storm water table.
                    this.ServiceMeterReading.UnbilledMeterReadings =
                        meterReadings.Tables[(this.IsBillImperviousAreaOnly ? ServiceDefinitionAssetType.StormWater : AssetType).ToString()].Select(expression);
                }
            }
            catch (Exception watSrvEx)
            {
                // Any exception here, such as a table name absent from the data set, is returned
                // as a critical Result instead of propagating.
                result += new Result(typeof(AccountService), 2519999, ResultSeverity.Critical,
                    "Error occurred while processing AccountService activities in PopulateQualifiedAccounts().", watSrvEx);
            }
            return result;
        }

        #endregion

        public IAccountService GetAccountServiceProxy()
        {
            Result result = Result.Success;
            IAccountService accountService = null;
            try
            {
                // The proxy cache is keyed by this service's AccountServiceKey, so Load must have
                // set that key first.
                result += BillGenerationContext.CacheManager.AccountServiceProxyCache.TryGetValue(this._accountServiceKey, out accountService);
            }
            catch(Exception e)
            {
                result += new Result(this, 2519999, ResultSeverity.Critical, "System Exception. ", e);
            }
            
            // Failures are thrown as a ResultException, so callers such as TotalBillableUsage get
            // either the cached proxy or an exception.
            if(result.HasFailed)
            {
                throw new ResultException(result);
            }
            else
            {
                return accountService;
            }
        }

        /// <summary>
        /// Loads ratetable parameters
        /// </summary>
        /// <param name="bill">Bill Details</param>
        /// <param name="accountActivityRow">AccountActivity Row</param>
        /// <returns>Result</returns>
        protected Result LoadRateTableParams(Bill bill, DataRow accountActivityRow)
        {
            //Set the Result object
            Result result = Result.Success;

            // Load based rule usage parameters
            BillGenerationContext.RateTableData.NegConsumption = this.HasNegativeUsage;

            // Load common rate table parameters
            BillGenerationContext.RateTableData.BillingPeriodFrom = bill.BillFromDate;
            // These values go into the shared RateTableData, so this must run before the
            // Calculate*ChargeAmount methods that read it.
            BillGenerationContext.RateTableData.BillingPeriodTo = bill.BillToDate;
            BillGenerationContext.RateTableData.BillingPeriodDays = bill.BillingPeriodDays;
            // This call also sets EffectiveDate and ExpireDate as a side effect.
            BillGenerationContext.RateTableData.NumberServiceDays = this.CalculateNumberServiceDays(bill);
            BillGenerationContext.RateTableData.BillTypeServiceDates = bill.BillType;
            // Days between reads is set to the whole billing period length, not to the service-day
            // count.
            BillGenerationContext.RateTableData.DaysBetweenReads = BillGenerationContext.RateTableData.BillingPeriodDays;

            //Return the Result
            return result;
        }

        protected Result CalculateConsumptionChargeAmount()
        {
            // The line item setup reads the rate table data and writes the minimum-charge flag,
            // usage, amount and calculation details straight into this instance's fields.
            return _lineItemSetup.CalculateConsumptionChargeAmount(
                BillGenerationContext.RateTableData, 
                ref _minChargeApplied,
                ref _lineItemUsage, 
                ref _lineItemAmount, 
                ref _calcDetailParams);
        }

        protected Result CalculatePercentageChargeAmount()
        {
            return _lineItemSetup.CalculatePercentageChargeAmount(
                BillGenerationContext.RateTableData,
                ref _minChargeApplied, 
                ref _lineItemUsage, 
                ref _lineItemAmount, 
                ref _calcDetailParams);
        }

        protected Result CalculateQuantityChargeAmount()
        {
            // Unlike the other charge methods, no usage is passed, so a quantity charge leaves
            // LineItemUsage as it was.
            return _lineItemSetup.CalculateQuantityChargeAmount(
                BillGenerationContext.RateTableData,
                ref _minChargeApplied, 
                ref _lineItemAmount, 
                ref _calcDetailParams);
        }

        protected Result CalculateTradeWasteChargeAmount()
        {
            return _lineItemSetup.CalculateTradeWasteChargeAmount(
                BillGenerationContext.RateTableData,
                ref _minChargeApplied,
                ref _lineItemUsage,
                ref _lineItemAmount,
                ref _calcDetailParams);
        }

        /// <summary>
        /// Calculates the number of days that the account is being serviced
        /// </summary>
        /// <param name="bill">Bill Details</param>
        /// <returns>Total days the account is being serviced for a particular service definition detail</returns>
        public int CalculateNumberServiceDays(Bill bill)
        {
            int numberOfserviceDays;
            bool isStopDateEarlierWithinPeriod = NullDefault.BoolDefault;
            bool isStartDateEarlierWithinPeriod = NullDefault.BoolDefault;
            DateTime targetPeriodFrom = bill.BillFromDate;
            DateTime targetPeriodTo = bill.BillToDate;
            DateTime serviceStartDate = this.ServiceStartDate;
            DateTime serviceStopDate = this.ServiceStopDate;
            int suspendedDays = NullDefault.IntDefault;

            #region Compare Service dates against Period dates
            // A start after the bill's from date moves the period start forward. For example, a
            // bill of Jan 1–Jan 31 with service starting Jan 10 counts from Jan 10.
            if (serviceStartDate.CompareTo(targetPeriodFrom) > 0)
            {
                targetPeriodFrom = serviceStartDate;
                isStartDateEarlierWithinPeriod = true;
            }
            else if (serviceStartDate.CompareTo(targetPeriodFrom) < 0) //If Service is terminated and it is the second bill
            {
                // A start before the bill's from date moves the period start back only when the
                // last billed reading date is set and the start falls after it. For example, a
                // last reading of Dec 15 and a start of Dec 20 count from Dec 20.
                DateTime lastbiledDate = bill.LastBilledReadingDate;
                if (lastbiledDate.CompareTo(NullDefault.DateTimeDefault) != 0)
                {
                    if (serviceStartDate.CompareTo(bill.LastBilledReadingDate) > 0)
                    {
                        targetPeriodFrom = serviceStartDate;
                        isStartDateEarlierWithinPeriod = true;
                    }
                }
            }
            // A stop date that is set and falls before the bill's to date cuts the period short at
            // the stop date.
            if (serviceStopDate.CompareTo(NullDefault.DateTimeDefault) != 0 && serviceStopDate.CompareTo(targetPeriodTo) < 0)
            {
                targetPeriodTo = serviceStopDate;
                isStopDateEarlierWithinPeriod = true;
            }
            #endregion

            #region Calculate Service days
            if (isStartDateEarlierWithinPeriod || isStopDateEarlierWithinPeriod)
            {
                // The end is made exclusive by adding a day, so Jan 10 to an end of Feb 1 gives 22
                // days, unless the bill type changes the dates first.
                targetPeriodTo = targetPeriodTo.AddDays(1);
                bill.BillType.ModifyDatesForServiceStartStop(ref targetPeriodFrom, ref targetPeriodTo, isStartDateEarlierWithinPeriod, isStopDateEarlierWithinPeriod);
                TimeSpan ts = targetPeriodTo.Subtract(targetPeriodFrom);
                numberOfserviceDays = ts.Days;
                // Suspended days are counted only when both suspend dates are set, and against the
                // adjusted, exclusive period.
                if (ServiceSuspendFromDate.CompareTo(NullDefault.DateTimeDefault) != 0 && ServiceSuspendToDate.CompareTo(NullDefault.DateTimeDefault) != 0)
                {
                    suspendedDays = CalculateSuspendedDays(targetPeriodFrom, targetPeriodTo);
                }
            }
            else
            {
                // With no start or stop inside the period, the bill's own day count is used, and
                // any suspension is measured against the full bill range with its end made
                // exclusive.
                numberOfserviceDays = bill.BillingPeriodDays;
                if (ServiceSuspendFromDate.CompareTo(NullDefault.DateTimeDefault) != 0)
                {
                    if (ServiceSuspendToDate.CompareTo(NullDefault.DateTimeDefault) != 0)
                        suspendedDays = CalculateSuspendedDays(bill.BillFromDate, bill.BillToDate.AddDays(1));
                }

            }
            #endregion

            #region Enhancements in UniqueBillsWoMeter project
            // In the partial case ExpireDate holds the exclusive, possibly bill-type-adjusted end.
            // Otherwise it is the bill's to date unchanged.
            EffectiveDate = targetPeriodFrom;
            ExpireDate = targetPeriodTo;
            #endregion

            #region Suspend logic
            
            // The result is floored at zero when the suspension exceeds the service days or the
            // span came out negative. For example, 22 service days with 5 suspended gives 17.
            if (suspendedDays > numberOfserviceDays || numberOfserviceDays < 0)
            {
                numberOfserviceDays = 0;
            }
            else
            {
                numberOfserviceDays = numberOfserviceDays - suspendedDays;
            }

            #endregion
            return numberOfserviceDays;

        }      

        /// <summary>
        /// Calculates the suspended days.
        /// </summary>
        /// <param name="targetPeriodFrom">The target period from.</param>
        /// <param name="targetPeriodTo">The target period to.</param>
        /// <returns></returns>
        protected int CalculateSuspendedDays(DateTime targetPeriodFrom, DateTime targetPeriodTo)
        {

            // targetPeriodTo is exclusive here, since both callers add a day to it. Suspensions
            // that match none of the four overlap tests add no days.
            int suspendedDays = NullDefault.IntDefault;
            DateTime serviceSuspendFromDate = this.ServiceSuspendFromDate;
            DateTime serviceSuspendToDate = this.ServiceSuspendToDate;

            // A suspension starting on or before the period start and ending inside it counts the
            // days from the period start through the suspend-to date. For example, a period of Jan
            // 1 to Feb 1 with a suspension of Dec 20–Jan 5 gives 5.
            if (serviceSuspendFromDate <= targetPeriodFrom && serviceSuspendToDate <= targetPeriodTo && serviceSuspendToDate > targetPeriodFrom)
            {
                serviceSuspendToDate = serviceSuspendToDate.AddDays(1);
                TimeSpan ts = serviceSuspendToDate.Subtract(targetPeriodFrom);
                suspendedDays = ts.Days;
            }
            else if (serviceSuspendFromDate > targetPeriodFrom && serviceSuspendFromDate < targetPeriodTo && serviceSuspendToDate > targetPeriodTo)
            {
                TimeSpan ts = targetPeriodTo.Subtract(serviceSuspendFromDate);
                suspendedDays = ts.Days;
            }
            else if (serviceSuspendFromDate > targetPeriodFrom && serviceSuspendToDate < targetPeriodTo)
            {
                TimeSpan ts1 = serviceSuspendToDate.Subtract(serviceSuspendFromDate);
                suspendedDays = ts1.Days + 1;
            }
            else if (serviceSuspendFromDate <= targetPeriodFrom && serviceSuspendToDate > targetPeriodTo)
            {
                TimeSpan ts2 = targetPeriodTo.Subtract(targetPeriodFrom);
                suspendedDays = ts2.Days;
            }

            return suspendedDays;
        }
    }
}
