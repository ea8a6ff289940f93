/*
 * Prices a fixed charge billed in advance for one account service, lined up with the period-end
 * dates set for each billing frequency. Load reads the frequency, the proration flags and the last
 * billed range from the activity row. CalculateAccountServiceRate then does three things: it loads
 * the period-end dates into the cloned bill run once, where every account in that run shares them
 * under a lock; it sets the charge window from the last billed date to the first period end on or
 * after the bill's to-date; and it prorates the amount over that window. Save writes the charged
 * range to the address service row once the base save succeeds.
 */
using System;
using System.Collections;
using System.Data;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Services
{
    /// <summary>
    /// Save writes whatever _billedFrom and _billedTo hold. Load sets them from the activity row,
    /// and a successful CalculateAccountServiceRate replaces them with the range just charged.
    /// </summary>
    public class AccountServiceFixedCharge : AccountService
    {
        #region Private Member Variables
        /// <summary>
        /// A blank character cast to the frequency enum means "no frequency". GetFrequency returns
        /// it when neither column holds a value, and ProcessAccount turns it into an error result.
        /// </summary>
        private const char NoFrequency = ' ';

        /// <summary>
        /// This instance's own copy of the sorted period-end dates for its frequency. Only month
        /// and day are used, because GetDate rebuilds each entry in whatever year is being
        /// searched.
        /// </summary>
        private ArrayList _setupDates;
        private DateTime _billedFrom;
        private DateTime _billedTo;
        /// <summary>
        /// Start and end of the window actually charged. ProcessAccount sets them, and
        /// FinalizeFixedChargeInAdvance uses them.
        /// </summary>
        private DateTime _chargeDateFrom;
        private DateTime _chargeDateTo;
        private bool _isAnnualAmountProratedOnStart;
        private bool _isAnnualAmountProratedOnStop;
        /// <summary>
        /// These five hold the figures from the last proration so they can be read after
        /// CalculateAccountServiceRate. Until then they keep their null defaults.
        /// </summary>
        private int _periodsInYear = NullDefault.IntDefault;
        private int _numberChargeDays = NullDefault.IntDefault;
        private int _periodDays = NullDefault.IntDefault;
        private int _numberPeriods = NullDefault.IntDefault;
        private decimal _ratePerPeriod = NullDefault.DecimalDefault;

        #endregion

        #region Public Properties
        public FixedChargesFrequency Frequency {get; set;}

        /// <summary>
        /// After Load this holds the previous billed range from the activity row. After a
        /// successful rate calculation it holds the range just charged.
        /// </summary>
        public DateTime BilledFromDate
        {
            get
            {
                return _billedFrom;
            }

            set
            {
                _billedFrom = value;
            }
        }

        public DateTime BilledToDate
        {
            get
            {
                return _billedTo;
            }

            set
            {
                _billedTo = value;
            }
        }

        /// <summary>
        /// When true and the service started after the computed charge start, the charge starts on
        /// the service start date instead.
        /// </summary>
        public bool IsAnnualAmountProratedOnStart
        {
            get
            {
                return _isAnnualAmountProratedOnStart;
            }

            set
            {
                _isAnnualAmountProratedOnStart = value;
            }
        }

        /// <summary>
        /// When true and the service stops before the next period end, the charge ends on the stop
        /// date instead.
        /// </summary>
        public bool IsAnnualAmountProratedOnStop
        {
            get
            {
                return _isAnnualAmountProratedOnStop;
            }

            set
            {
                _isAnnualAmountProratedOnStop = value;
            }
        }

        public int PeriodsInYear
        {
            get
            {
                return _periodsInYear;
            }
        }

        public int NumberChargeDays
        {
            get
            {
                return _numberChargeDays;
            }
        }

        public int PeriodDays
        {
            get
            {
                return _periodDays;
            }
        }

        public int NumberPeriods
        {
            get
            {
                return _numberPeriods;
            }
        }

        public decimal RatePerPeriod
        {
            get
            {
                return _ratePerPeriod;
            }
        }

        #endregion

        #region Constructor
        public AccountServiceFixedCharge(Account account, ServiceDefinitionAssetType assetType, ILineItemSetup lineItemSetup)
            : base(account, assetType, lineItemSetup)
        {
            _setupDates = new ArrayList();
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Fixed-charge fields are read only when base Load succeeded. An address service key of 1
        /// or less replaces that success with an error result, and the fields stay unread.
        /// </summary>
        public override Result Load(DataRow activity)
        {
            Result res = base.Load(activity);

            if (res.IsSuccess)
            {
                if (AddressServicekey > 1)
                {
                    Frequency = GetFrequency(activity["ServiceFCIAFrequency"], activity["AccountFCIAFrequency"]);
                    IsAnnualAmountProratedOnStart = Core.Converter.StringToBoolean(Core.Converter.CastToString(activity["IsAnnualAmountProratedOnStart"]));
                    IsAnnualAmountProratedOnStop = Core.Converter.StringToBoolean(Core.Converter.CastToString(activity["IsAnnualAmountProratedOnStop"]));
                    BilledFromDate = HelperMethods.ParseDateTimeValue(activity["FCIABilledFromDate"]);
                    BilledToDate = HelperMethods.ParseDateTimeValue(activity["FCIABilledToDate"]);
                }
                else
                {
                    res = new Result(0, ResultSeverity.Error, "Account " + Account.AccountNumber + " not billed – Fixed Charge In Advance service requires a valid address service key.  Account Service Key:  " + AccountServiceKey);
                }
            }

            return res;
        }

        /// <summary>
        /// Fixed-charge processing runs only when the base calculation succeeds. Results from both
        /// steps are combined in one Result.
        /// </summary>
        public override Result CalculateAccountServiceRate(DataRow accountActivityRow, Bill bill)
        {
            Result res = Core.Result.Success;

            res += base.CalculateAccountServiceRate(accountActivityRow, bill);

            if (res.IsSuccess)
            {
               res += ProcessAccountActivity(bill);
            }

            return res;
        }

        /// <summary>
        /// The address service dates are written only when the base save succeeds.
        /// </summary>
        public override Result Save(long lineItemKey, Bill bill)
        {
            Result res = Core.Result.Success;

            res += base.Save(lineItemKey, bill);
            if (res.IsSuccess)
            {
               res += UpdateAddressService(bill.AccessUser);
            }

            return res;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The service-level frequency wins. The account-level value is used only when the service
        /// value is null, DBNull or blank. Each value is converted to one character, and that
        /// character's numeric code is parsed as the enum value. A value that cannot be converted
        /// to a single character throws to the caller.
        /// </summary>
        private static FixedChargesFrequency GetFrequency(object serviceFrequency, object accountFrequency)
        {
            FixedChargesFrequency frequency = (FixedChargesFrequency)NoFrequency;

            try
            {
                if ((serviceFrequency != null) && (!serviceFrequency.Equals(DBNull.Value)))
                {
                    frequency = (FixedChargesFrequency)Enum.Parse(typeof(FixedChargesFrequency), Convert.ToInt32(Convert.ToChar(serviceFrequency)).ToString());
                }

                if ((frequency == (FixedChargesFrequency)NoFrequency) || (serviceFrequency == null))
                {
                    if ((accountFrequency != null) && (!accountFrequency.Equals(DBNull.Value)))
                    {
                        frequency = (FixedChargesFrequency)Enum.Parse(typeof(FixedChargesFrequency), Convert.ToInt32(Convert.ToChar(accountFrequency)).ToString());
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return frequency;
        }

        /// <summary>
        /// The period-end dates live on the cloned bill run and are shared by every account service
        /// processed in it.
        /// </summary>
        private Result ProcessAccountActivity(Bill bill)
        {
            Result res = Core.Result.Success;

            // Load these setup details once per bill run clone.
            lock (bill.BillType.ClonedBillRun.FrequencyInfo)
            {
                // Load these setup details once per bill run clone.
                if (bill.BillType.ClonedBillRun.FrequencyInfo.Count == 0)
                {
                    // The table is checked and filled inside the lock, so concurrent accounts in
                    // the same cloned run query the setup rows only once. Later callers find it
                    // non-empty and skip the query.
                    res += LoadSetupDetails(bill.BillType.ClonedBillRun);
                }
            }

            // If loading failed or found no rows, the account gets an error result instead of a
            // charge.
            if (res.IsSuccess && bill.BillType.ClonedBillRun.FrequencyInfo.Count > 0)
            {
                res += ProcessAccount(bill);
            }
            else
            {
                res += new Result(this, 1, ResultSeverity.Error, "No FCIA Setup Details found in AccountServiceFCIA::ProcessAccountFCIAActivity() for Account service key: " + AccountServiceKey);
            }

            return res;
        }

        /// <summary>
        /// Reads every setup row with a key above 1. For each row's frequency it stores the sorted
        /// list of its non-null BilledThroughDate columns, numbered from 1 up to that frequency's
        /// periods per year, capped at 12. For example, a quarterly row reads columns 1 to 4. Any
        /// exception becomes an error result instead of propagating.
        /// </summary>
        private Result LoadSetupDetails(IBillRun clonedBillRun)
        {
            Result res = Core.Result.Success;

            ProcessLog.Publish(ProcessLog.BillRunLog, this, "Loading FCIA Setup...");

            try
            {
                DataSet ds = new DataSet();

                res += DatabaseOperations.ExecuteSelectQuery("SELECT * from BILLING.FIXCHGSU WHERE FIXCHGSUKEY > 1 ", clonedBillRun.UserInfo, ref ds);

                if (res.IsSuccess && (ds.Tables.Count > 0))
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        ArrayList productSetup = new ArrayList();
                        // Same character-code parse as GetFrequency.
                        FixedChargesFrequency frequency = (FixedChargesFrequency)Enum.Parse(typeof(FixedChargesFrequency), Convert.ToInt32(Convert.ToChar(row["FREQUENCY"])).ToString());

                        int periodsInYear = GetPeriodsInYear(frequency);
                        for (int i = 1; (i <= periodsInYear && i <= 12); i++)
                        {
                            if (!row["BilledThroughDate" + i].Equals(DBNull.Value))
                            {
                                productSetup.Add(row["BilledThroughDate" + i]);
                            }
                        }
                        // Sorting lets the forward and backward searches stop at the first match.
                        productSetup.Sort();

                        clonedBillRun.FrequencyInfo.Add(frequency, productSetup);
                    }
                }
            }
            catch (Exception e)
            {
                res += new Result(this, 1, ResultSeverity.Error, "Error occurred in LoadFCIASetupDetails(). ", e);
            }

            return res;
        }

        /// <summary>
        /// Needs a frequency and a date list for it. Steps run in order: charge window, rate table
        /// values, base consumption charge, then proration.
        /// </summary>
        private Result ProcessAccount(Bill bill)
        {
            Result res = Core.Result.Success;

            if (Frequency != (FixedChargesFrequency) NoFrequency &&
                bill.BillType.ClonedBillRun.FrequencyInfo[Frequency] != null)
            {
                // Cloned so this instance owns its list and the shared table stays untouched.
                _setupDates = (ArrayList) ((ArrayList) bill.BillType.ClonedBillRun.FrequencyInfo[Frequency]).Clone();
                _chargeDateFrom = GetChargeDateFrom(bill);
                _chargeDateTo = GetChargeDateTo(bill);

                _billedTo = _chargeDateTo;
                // The rate table gets the start of the period containing the charge start. For
                // example, a charge from 16 May with quarter ends of 31 Mar and 30 Jun gives 1
                // Apr.
                _billedFrom = GetClosestBeforePeriod(_chargeDateFrom);

                if (res.IsSuccess)
                {
                    BillGenerationContext.RateTableData.BillingPeriodFrom = _billedFrom;
                    BillGenerationContext.RateTableData.BillingPeriodTo = _billedTo;
                    // Inclusive count: 1 Apr to 30 Jun gives 91.
                    BillGenerationContext.RateTableData.NumberServiceDays =
                        _chargeDateTo.Subtract(_chargeDateFrom).Days + 1;
                    BillGenerationContext.RateTableData.BillingPeriodDays = bill.BillingPeriodDays;

                    BillGenerationContext.RateTableData.DaysBetweenReads =
                        BillGenerationContext.RateTableData.BillingPeriodDays;

                    BillGenerationContext.RateTableData.RangeBasedUnits = TotalBillableUsage;

                    // The base charge uses these rate table values. FinalizeFixedChargeInAdvance
                    // then divides the resulting LineItemAmount by the periods in a year, so that
                    // amount acts as a yearly figure.
                    res += CalculateConsumptionChargeAmount();
                }

                if (res.IsSuccess)
                {
                    res += FinalizeFixedChargeInAdvance(bill);
                }
            }
            else
            {
                res += new Result(this, 4, ResultSeverity.Error,
                    "No FCIA Frequency found for Account Service Key " + AccountServiceKey +
                    " in ProcessAccountFCIAActivity(). " + res.Description + " StackTrace=" +
                    Environment.StackTrace);
            }

            return res;
        }

        /// <summary>
        /// A service already billed continues the day after its billed-to date. A service never
        /// billed starts at the beginning of the period containing its start date. With proration
        /// on start, a later service start date replaces this, after the bill type adjusts it.
        /// </summary>
        private DateTime GetChargeDateFrom(Bill bill)
        {
            DateTime chargeDateFrom;

            if (BilledToDate != NullDefault.DateTimeDefault)
            {
                chargeDateFrom = BilledToDate.AddDays(1);
            }
            else
            {
                chargeDateFrom = GetClosestBeforePeriod(ServiceStartDate);
            }

            if ((IsAnnualAmountProratedOnStart == true) && (ServiceStartDate > chargeDateFrom))
            {
                chargeDateFrom = ServiceStartDate;
                bill.BillType.ModifyDatesForServiceStartStop(ref chargeDateFrom, ref NullDefault.DateTimeDefault, true, false);
            }

            return chargeDateFrom;
        }

        /// <summary>
        /// Searches the seed's year first, then the year before. If both fail, it returns the null
        /// default.
        /// </summary>
        private DateTime GetClosestBeforePeriod(DateTime seed)
        {
            DateTime closestBefore = FindDateInListBackwards(seed, false);

            if (closestBefore == NullDefault.DateTimeDefault)
            {
                closestBefore = FindDateInListBackwards(seed, true);
            }

            return closestBefore;
        }

        /// <summary>
        /// Walks the sorted dates from the last entry, each placed in the chosen year. It returns
        /// the day after the latest date on or before the seed. With quarter ends of 31 Mar, 30
        /// Jun, 30 Sep and 31 Dec, a seed of 15 May 2023 gives 1 Apr 2023. A seed of 31 Mar 2023
        /// also gives 1 Apr 2023, because a seed on a period end returns the next day. A seed of 10
        /// Jan 2023 finds nothing in 2023; the retry with 2022 gives 1 Jan 2023.
        /// </summary>
        private DateTime FindDateInListBackwards(DateTime seed, bool isUseLastYear)
        {
            DateTime closestBefore = NullDefault.DateTimeDefault;
            int numberPeriods = _setupDates.Count;
            int year = isUseLastYear ? seed.Year - 1 : seed.Year;

            for (int i = numberPeriods - 1; i >= 0; i--)
            {
                DateTime solutionDate = GetDate(_setupDates[i], year);

                if (solutionDate <= seed)
                {
                    closestBefore = solutionDate.AddDays(1);
                    break;
                }
            }

            return closestBefore;
        }

        /// <summary>
        /// Suspended days are counted only when both suspend dates are set. The end passed is one
        /// day past the charge end. Otherwise the null default goes through, and the amount is
        /// reduced only for a positive count.
        /// </summary>
        private Result FinalizeFixedChargeInAdvance(Bill bill)
        {
            Result res = Core.Result.Success;

            int suspendedDays = NullDefault.IntDefault;

            DateTime closestSuspendFrom = this.SuspendFromDate;

            if (closestSuspendFrom.CompareTo(NullDefault.DateTimeDefault) != 0)
            {
                DateTime closestsuspendTo = this.SuspendToDate;

                if (closestsuspendTo.CompareTo(NullDefault.DateTimeDefault) != 0)
                {
                    suspendedDays = CalculateSuspendedDays(_chargeDateFrom, _chargeDateTo.AddDays(1));
                }
            }

            res += CalculateFixedChargeInAdvance(_chargeDateFrom, _chargeDateTo, suspendedDays);

            return res;
        }

        /// <summary>
        /// Starts from the first period end on or after the bill's to-date. Open services always
        /// get that date. A stopped service gets its stop date, adjusted by the bill type, only
        /// with proration on stop and a stop before that period end.
        /// </summary>
        private DateTime GetChargeDateTo(Bill bill)
        {
            DateTime chargeDateTo;
            DateTime closestAfter = GetClosestAfterPeriod(bill.BillToDate);

            if (DateTime.Compare(ServiceStopDate, NullDefault.DateTimeDefault) == 0) // Is service open?
            {
                chargeDateTo = closestAfter;
            }
            else if (IsAnnualAmountProratedOnStop)
            {
                if (ServiceStopDate < closestAfter)
                {
                    chargeDateTo = ServiceStopDate;
                    bill.BillType.ModifyDatesForServiceStartStop(ref NullDefault.DateTimeDefault, ref chargeDateTo, false, true);
                }
                else
                {
                    chargeDateTo = closestAfter;
                }
            }
            else
            {
                chargeDateTo = closestAfter;
            }

            chargeDateTo.AddHours(23);
            chargeDateTo.AddMinutes(59);
            chargeDateTo.AddSeconds(59);

            return chargeDateTo;
        }

        /// <summary>
        /// Searches the seed's year first, then the next year. If both fail, it returns the null
        /// default.
        /// </summary>
        private DateTime GetClosestAfterPeriod(DateTime seed)
        {
            DateTime closestAfter = FindDateInList(seed, false);

            if (closestAfter == NullDefault.DateTimeDefault)
            {
                closestAfter = FindDateInList(seed, true);
            }
            
            return closestAfter;
        }    
        
        /// <summary>
        /// Returns the first sorted date, placed in the chosen year, whose date part is on or after
        /// the seed's. Quarterly with a bill to-date of 20 Aug 2023 gives 30 Sep 2023. With a
        /// single 30 Jun entry, a seed of 15 Jul 2023 finds nothing in 2023, and the retry gives 30
        /// Jun 2024.
        /// </summary>
        private DateTime FindDateInList(DateTime seed, bool isUseNextYear)
        {
            DateTime closestAfter = NullDefault.DateTimeDefault;
            int numberPeriods = _setupDates.Count;
            int year = isUseNextYear ? seed.Year + 1 : seed.Year;

            for (int i = 0; i < numberPeriods; i++)
            {
                DateTime solutionDate = GetDate(_setupDates[i], year);
 
                if (solutionDate.Date >= seed.Date)
                {
                    closestAfter = solutionDate;
                    break;
                }
            }            

            return closestAfter;
        }

        /// <summary>
        /// Amount = (LineItemAmount / periods per year) × (charge days / period-window days) ×
        /// periods covered, less any suspended share. Example, quarterly with 400: the rate is 100
        /// per period. Charging 16 May to 30 Jun 2023 gives 46 charge days, a window of 1 Apr to 30
        /// Jun of 91 days, and 1 period, so 100 × 46/91 ≈ 50.55.
        /// </summary>
        private Result CalculateFixedChargeInAdvance(DateTime chargeFrom, DateTime chargeTo, int suspendedDays)
        {
            Result res = Core.Result.Success;

            int periodsInYear = GetPeriodsInYear(Frequency);
            if (periodsInYear <= 0)
            {
                res += new Result(this, 1, ResultSeverity.Error, "No periods in year for FCIA Frequency " + Frequency + " for Account Service Key " + AccountServiceKey);
                return res;
            }
            // Frequencies without a positive period count have already returned with an error, so
            // this never divides by zero.
            decimal unProratedChargePerPeriod = LineItemAmount/periodsInYear;
            
            int numberChargeDays = chargeTo.Subtract(chargeFrom).Days+1;
       
            int periodDays = 0;
            int numberPeriods = 0;
            GetDaysAndPeriods(chargeFrom, chargeTo, ref periodDays, ref numberPeriods);

            if (periodDays > NullDefault.IntDefault)
            {
                // Decimal division keeps the day fraction. Integer division would truncate 46/91
                // to 0.
                decimal charge = numberChargeDays/(decimal) periodDays;
                LineItemAmount = unProratedChargePerPeriod*charge*numberPeriods;
            }
            else
            {
                LineItemAmount = 0.00M;
                ProcessLog.Publish(ProcessLog.BillRunLog, this, "Invalid number of period days returned, amount dropped to 0.00.");
            }

            // The suspended share is priced per charge day. For example, 100 over 91 days with 10
            // suspended removes about 10.99.
            if (suspendedDays > 0)
            {
                decimal rateChargePerDay = LineItemAmount/numberChargeDays;
                decimal suspendedAmount = suspendedDays*rateChargePerDay;
                LineItemAmount -= suspendedAmount;
            }

            // These replace the range set in ProcessAccount and are what Save writes.
            _billedFrom = chargeFrom;
            _billedTo = chargeTo;

            _periodsInYear = periodsInYear;
            _numberChargeDays = numberChargeDays;
            _periodDays = periodDays;
            _numberPeriods = numberPeriods;
            _ratePerPeriod = unProratedChargePerPeriod;

            return res;
        }

        /// <summary>
        /// Maps each frequency to its periods per year. R, and any value not listed, leave the null
        /// default, and CalculateFixedChargeInAdvance rejects a result that is not positive.
        /// </summary>
        private static int GetPeriodsInYear(FixedChargesFrequency frequency)
        {
            int periodsInYear = NullDefault.IntDefault;
            switch (frequency)
            {
                    //yearly
                case FixedChargesFrequency.A:
                    periodsInYear = 1;
                    break;

                    //semi-annual
                case FixedChargesFrequency.S:
                    periodsInYear = 2;
                    break;

                    //three times a year
                case FixedChargesFrequency.T:
                    periodsInYear = 3;
                    break;

                    //quarterly
                case FixedChargesFrequency.Q:
                    periodsInYear = 4;
                    break;

                    //monthly
                case FixedChargesFrequency.M:
                    periodsInYear = 12;
                    break;

                case FixedChargesFrequency.R:
                    break;
            }

            return periodsInYear;
        }

        /// <summary>
        /// Days is the inclusive span from the start of the period holding chargeFrom to the period
        /// end on or after chargeTo. Periods counts the period ends inside that span.
        /// </summary>
        private void GetDaysAndPeriods(DateTime chargeFrom, DateTime chargeTo, ref int days, ref int periods)
        {
            //Solve for number of solutionDates
            DateTime closestBefore = GetClosestBeforePeriod(chargeFrom);
            DateTime closestAfter = GetClosestAfterPeriod(chargeTo);

            //Calculate number of days between solutionDates;
            days = closestAfter.Subtract(closestBefore).Days + 1;

            // A span at or below the null default is only logged here. The caller then sets the
            // amount to 0.00.
            if (days <= NullDefault.IntDefault)
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, this, "Subtraction of Closest After Date: " +
                                                                closestAfter.ToShortDateString() +
                                                                " and Closest Before Date: " +
                                                                closestBefore.ToShortDateString() +
                                                                " yielded a 0 or less result. FCIA Period is: " +
                                                                chargeFrom.ToShortDateString() + " to " +
                                                                chargeTo.ToShortDateString() +
                                                                " for FCIA Address Service " +
                                                                AddressServicekey);
            }

            //Calculate numberPeriods
            periods = CalculateChargablePeriods(closestBefore, closestAfter);
        }

        /// <summary>
        /// For each year from closestBefore's year through closestAfter's, each setup date placed
        /// in that year adds one if it falls after closestBefore and on or before closestAfter. For
        /// example, quarterly from 1 Apr to 31 Dec 2023 adds one each for 30 Jun, 30 Sep and 31
        /// Dec.
        /// </summary>
        private int CalculateChargablePeriods(DateTime closestBefore, DateTime closestAfter)
        {
            int periods = NullDefault.IntDefault;

            int years = closestAfter.Year - closestBefore.Year;
            int numberSetupDatesThisYear = _setupDates.Count;

            //Loop for the number of years
            for (int curYear = 0; curYear <= years; curYear++)
            {
                //Loop through number of setup dates this year checking to see if between before/after
                for (int i = 0; i < numberSetupDatesThisYear; i++)
                {
                    DateTime solutionDate = GetDate(_setupDates[i], closestBefore.Year + curYear);
                    //Account for account wanting to bill early.
                    if (solutionDate.CompareTo(closestBefore) > 0 && solutionDate.CompareTo(closestAfter) <= 0)
                    {
                        periods++;
                    }
                }
            }

            return periods;
        }

        /// <summary>
        /// Peforms a conversion from a potentially primitive C# object into a date time value.
        /// Also accounts for leap year over roll exceptions where date like Feb 29 1999 attempted.
        /// </summary>
        private DateTime GetDate(object o, int year)
        {
            DateTime date = Convert.ToDateTime(o);

            //Rectify when solve year not a leap year discovered
            if (!DateTime.IsLeapYear(year))
            {
                // Stepping back one day before the year is replaced stops new DateTime from
                // throwing. For example, 29 Feb placed in 2023 becomes 28 Feb 2023.
                if (date.Month == 2 && date.Day == 29)
                {
                    date = date.AddDays(-1);
                }
            }

            date = new DateTime(year, date.Month, date.Day);

            return date;
        }

        /// <summary>
        /// A parameterised update of the single address service row for this key, using the charged
        /// range.
        /// </summary>
        private Result UpdateAddressService(IAccessUser accessUser)
        {
            Result res = Core.Result.Success;

            DBParameterCollection parameters = new DBParameterCollection
                {
                    new DBParameter("@FCIAFromDate", _billedFrom, System.Data.DbType.DateTime),
                    new DBParameter("@FCIAToDate", _billedTo, System.Data.DbType.DateTime),
                    new DBParameter("@AddressServiceKey", AddressServicekey, System.Data.DbType.Int32)
                };

            res += DatabaseOperations.ExecuteNonSelectQuery("UPDATE BILLING.ADDRESSSERVICE " +
                                                            "SET FIXEDCHGFROMDATE=@FCIAFromDate, " +
                                                            "FIXEDCHGTODATE=@FCIAToDate " +
                                                            "WHERE ADDRESSSERVICEKEY=@AddressServiceKey ",
                                                            parameters, accessUser);

            return res;
        }

        #endregion
    }
}
