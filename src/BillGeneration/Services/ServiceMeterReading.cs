/*
 * Turns one account service's unbilled meter-reading rows into per-service-position usage totals,
 * then queues the database inserts that record which readings were billed.
 * ProcessUnbilledMeterReadings walks UnbilledMeterReadings once: it flags estimates, gathers meter
 * keys and sizes, folds each row into AccountServicePositions, tracks the lowest reading and
 * finally computes the service's total billable usage. CalculateDaysBetweenReads and
 * CalculateAdjustedPercent read the collated positions afterwards. CreateTrackedReads must come
 * later; it stores the line item and bill, then sets values on shared insert builders whose
 * AfterExecution handlers chain tracked-read keys into line-item tracked reads. The
 * _isMeterReadingProcessed flag keeps the usage from being collated twice on repeated calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BatchProcesses.BillGeneration.States;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;
using ResultSeverity = Welririx.Core.ResultSeverity;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Services
{
    public class ServiceMeterReading
    {
        /// <summary>
        /// Accumulates one service position's signed billable usage and the reading keys that fed
        /// it, one entry per collated row.
        /// </summary>
        public class AccountServicePosition
        {
            #region Private Members

            /// <summary>
            /// Zero means "not set": the getter replaces it with 100, so the property never returns
            /// 0.
            /// </summary>
            private double _consumptionPercentage;
            /// <summary>
            /// Reading keys in the order rows were collated; CreateMeterTrackReads queues one
            /// tracked-read insert per entry.
            /// </summary>
            private readonly List<int> _meterReadings;

            #endregion

            #region Properties

            /// <summary>
            /// Running sum of BLUSAGECUBICFT over the position's rows, negated for subtractive
            /// positions and with move-in readings counted as 0.
            /// </summary>
            public double TotalBillableUsage { get; set; }

            public double ConsumptionPercentage
            {
                // Lazily replaces 0 with 100 and stores it. Setting 0 later just makes the next
                // read return 100 again.
                get
                {
                    if ( _consumptionPercentage == 0 )
                    {
                        _consumptionPercentage = 100;
                    }

                    return _consumptionPercentage;
                }
                set { _consumptionPercentage = value; }
            }

            /// <summary>
            /// No setter; callers add to this same list instance.
            /// </summary>
            public List<int> MeterReadings
            {
                get { return _meterReadings; }
            }

            /// <summary>
            /// Set only when the position is first created, from SUBTRACTIVE equal to "Y"; it makes
            /// every later reading subtract from TotalBillableUsage.
            /// </summary>
            public bool IsSubtractive { get; set; }
            public int ServicePositionKey { get; set; }

            #endregion

            public AccountServicePosition()
            {
                _meterReadings = new List<int>();
            }
        }

        /// <summary>
        /// Service positions keyed by service position key, plus the latest read date seen across
        /// every collated row.
        /// </summary>
        public class AccountServicePositionList : Dictionary<int, AccountServicePosition>
        {
            #region Private Members

            /// <summary>
            /// NullDefault.IntDefault marks the cached key as not yet computed.
            /// </summary>
            private int _firstServicePositionKey = NullDefault.IntDefault;
            /// <summary>
            /// Starts at the DateTime default and becomes the maximum READDTTM across all rows
            /// passed to CollateServicePositionData.
            /// </summary>
            private DateTime _latestReadyToBillReadDate;

            #endregion

            #region Properties

            public DateTime LatestReadyToBillReadDate
            {
                get { return _latestReadyToBillReadDate; }
            }

            public int FirstServicePositionKey
            {
                // Computed on first access and cached. If the list is empty at that time nothing
                // is cached, so the lookup repeats. Once a key is cached, later additions never
                // change it.
                get
                {
                    if ( _firstServicePositionKey == NullDefault.IntDefault )
                    {
                        _firstServicePositionKey = GetFirstServicePositionKey();
                    }

                    return _firstServicePositionKey;
                }
            }

            #endregion

            /// <summary>
            /// Folds one reading row into its service position. The position is created on its
            /// first row and reused for later ones. Any exception is turned into an error Result
            /// with code 2 rather than thrown. Example: rows for positions 7, 7 and 9 leave two
            /// entries, with position 7 holding two reading keys.
            /// </summary>
            public Result CollateServicePositionData ( AccountService accountService, DateTime billingPeriodFromDate, DataRow meterReadings )
            {
                var result = Result.Success;

                try
                {
                    AccountServicePosition servicePositionData;
                    var servicePositionKey = Converter.CastToInt ( meterReadings[ "SERVICEPOSITIONKEY" ] );
                    var readDate = HelperMethods.ParseDateTimeValue ( meterReadings[ "READDTTM" ] );

                    // The default check lets the first row set the date even when that date is
                    // earlier than the default value.
                    if (_latestReadyToBillReadDate == NullDefault.DateTimeDefault || readDate > _latestReadyToBillReadDate)
                    {
                        _latestReadyToBillReadDate = readDate;
                    }

                    // Consumption percentage and the subtractive flag come only from the first row
                    // of each position. Later rows for the same key do not change them.
                    if ( TryGetValue ( servicePositionKey, out servicePositionData ) == false )
                    {
                        servicePositionData = new AccountServicePosition
                                              {
                                                  ServicePositionKey = servicePositionKey,
                                                  ConsumptionPercentage = Converter.CastToDouble ( meterReadings[ "CONSUMPTIONPERCENTAGE" ] )
                                              };

                        // Only an exact "Y" marks the position subtractive; null, empty or
                        // lowercase values leave it additive.
                        var subtractive = Converter.CastToString ( meterReadings[ "SUBTRACTIVE" ] );
                        if ( subtractive != null && subtractive.Equals ( "Y" ) )
                        {
                            servicePositionData.IsSubtractive = true;
                        }

                        // Collated before Add, so a row that throws here leaves no half-built
                        // position in the dictionary.
                        result += CollateMeterReadData ( servicePositionData, meterReadings, accountService.ServiceStartDate, billingPeriodFromDate );

                        Add ( servicePositionKey, servicePositionData );
                    }
                    else
                    {
                        // servicePositionData is the instance stored in the dictionary, so
                        // updating it here changes the stored entry.
                        result += CollateMeterReadData ( servicePositionData, meterReadings, accountService.ServiceStartDate, billingPeriodFromDate );

                        // Set with variable is not needed. 
                    }
                }
                catch ( Exception ex )
                {
                    result += new
                        Result ( this, 2L, ResultSeverity.Error,
                                 "Error occurred in CollateServicePositionData().", ex );
                }

                return result;
            }

            /// <summary>
            /// Adds one row's usage to the position and records its reading key. Example:
            /// BLUSAGECUBICFT 250 on a subtractive position adds -250. If READINGKEY equals
            /// MOVEINREADINGKEY, 0 is added but the key is still recorded, so a tracked read is
            /// still created for it.
            /// </summary>
            private static Result CollateMeterReadData ( AccountServicePosition servicePositionData, DataRow meterReadings, DateTime serviceStartDate,
                                                         DateTime billingPeriodFromDate )
            {
                var result = Result.Success;
                var readingKey = Converter.CastToInt ( meterReadings[ "READINGKEY" ] );

                var totalBillableUsage = Converter.CastToDouble ( meterReadings[ "BLUSAGECUBICFT" ] );

                if (Converter.CastToInt(meterReadings["MOVEINREADINGKEY"]) == readingKey) {
                    totalBillableUsage = 0;
                }

                servicePositionData.TotalBillableUsage += servicePositionData.IsSubtractive ? totalBillableUsage * -1 : totalBillableUsage;
                servicePositionData.MeterReadings.Add ( readingKey );

                return result;
            }

            /// <summary>
            /// Returns the first key in the dictionary's enumeration order, or
            /// NullDefault.IntDefault when it has no entries.
            /// </summary>
            private int GetFirstServicePositionKey()
            {
                var firstServicePositionKey = NullDefault.IntDefault;
                foreach ( var key in Keys)
                {
                    firstServicePositionKey = key;
                    break;
                }

                return firstServicePositionKey;
            }
        }

        #region Private Members

        /// <summary>
        /// Compared with FailedResult.Code in the AfterExecution handlers to tell unique-constraint
        /// insert failures from other failures.
        /// </summary>
        private const long UniqueConstraintFailureCode = 6011;

        private readonly AccountService _accountService;
        /// <summary>
        /// Set by the caller before ProcessUnbilledMeterReadings. A null value produces only a
        /// warning, not an error.
        /// </summary>
        private DataRow[] _unbilledMeterReadings;
        private readonly AccountServicePositionList _accountServicePositions;
        /// <summary>
        /// Becomes true after the first successful pass. Later passes skip collation and the usage
        /// total but still run estimate detection and ProcessMeterKeysAndSizes.
        /// </summary>
        private bool _isMeterReadingProcessed;
        /// <summary>
        /// Meter sizes from rows that pass CanAddMeterSize, at most one per component key.
        /// </summary>
        private readonly ArrayList _meterSizes;
        /// <summary>
        /// COMPKEY of every processed row, duplicates included; CanAddMeterSize uses it to detect
        /// components already seen.
        /// </summary>
        private readonly ArrayList _meterKeys;
        /// <summary>
        /// Primary keys generated for the inserted tracked reads, appended by the PK bind delegate.
        /// Only values greater than 1 become line-item tracked reads.
        /// </summary>
        private readonly List<int> _assetTrackedReadingKeys;

        #endregion

        #region Properties

        public DataRow[] UnbilledMeterReadings
        {
            get { return _unbilledMeterReadings; }
            set { _unbilledMeterReadings = value; }
        }

        public AccountServicePositionList AccountServicePositions
        {
            get { return _accountServicePositions; }
        }

        public ArrayList MeterSizes
        {
            get { return _meterSizes; }
        }

        public ArrayList MeterKeys
        {
            get { return _meterKeys; }
        }

        /// <summary>
        /// Set by CreateTrackedReads. Historical usage is written only when it is greater than 1.
        /// </summary>
        public long LineItemKey { get; private set; }
        public Bill Bill { get; private set; }

        #endregion

        /// <summary>
        /// Bill and LineItemKey stay unset until CreateTrackedReads runs, so the create methods
        /// must not be called before it.
        /// </summary>
        public ServiceMeterReading ( AccountService accountService )
        {
            _accountService = accountService;
            _meterSizes = new ArrayList();
            _meterKeys = new ArrayList();
            _accountServicePositions = new AccountServicePositionList();
            _assetTrackedReadingKeys = new List<int>();
        }

        /// <summary>
        /// Runs collation and the usage total once per instance, then updates the bill's estimate
        /// flag. Estimate detection still runs when rows are null or already processed.
        /// </summary>
        public Result ProcessUnbilledMeterReadings ( Bill bill )
        {
            var result = Result.Success;
            var isEstimate = NullDefault.BoolDefault;

            if ( _unbilledMeterReadings != null )
            {
                result += ProcessEachUnbilledMeterReading ( bill, ref isEstimate );

                if (result.IsSuccess)
                {
                    if (_isMeterReadingProcessed == false)
                    {
                        // Only the first successful pass computes TotalBillableUsage, so collated
                        // totals are not added twice.
                        result += CalculateTotalBillableUsage();

                        // A total below zero (for example, subtractive positions outweighing
                        // additive ones) is flagged on the account service.
                        if ( _accountService.TotalBillableUsage < 0 )
                        {
                            _accountService.HasNegativeUsage = true;
                        }
                    }

                    // Set only on success, so after a failed pass the next call collates again.
                    _isMeterReadingProcessed = true;
                }
            }
            else
            {
                // Severity Warning; the null-row case falls through to the estimate step with
                // isEstimate unchanged.
                result += new
                    Result ( this, 0L, ResultSeverity.Warning, "this.UnbilledMeterReadings object is NULL for Accountkey="
                                                                                                        + _accountService.Account.AccountKey + " and AccountServiceKey=" + _accountService.AccountServiceKey + " Possible server license for Asset Water/Sewer/Storm is missing." );

            }

            // The flag can only be raised here, never cleared: a bill already estimated stays
            // estimated.
            if (bill.IsEstimated == false)
            {
                if ( isEstimate )
                {
                    bill.IsEstimated = true;
                }            
            }

            return result;
        }

        /// <summary>
        /// Per-row pass. isEstimate is passed by ref so the caller sees whether any water row
        /// carried an estimate flag.
        /// </summary>
        private Result ProcessEachUnbilledMeterReading ( Bill bill, ref bool isEstimate )
        {
            var result = Result.Success;

            foreach ( var row in UnbilledMeterReadings )
            {
                // Estimate flags are read only for water services; sewer and storm rows never mark
                // the bill estimated.
                if ( _accountService.AssetType == ServiceDefinitionAssetType.Water )
                {
                    var readEstimateKey = Converter.CastToString ( row[ "ESTMFLAG" ] );
                    var estimate = (readEstimateKey != null && readEstimateKey == "Y");
                    if ( isEstimate == false )
                    {
                        if ( estimate )
                        {
                            isEstimate = true;
                        }
                    }
                }

                // Runs before the processed check, so meter keys and sizes are gathered on every
                // pass.
                ProcessMeterKeysAndSizes ( row );

                if ( _isMeterReadingProcessed )
                {
                    // Service account is not changed since initial calculation.
                    continue;
                }

                // This process is common for all type of service positions calculation, in both condition ( if its first time calcualtion or
                // servce account info changed since initial calculation. So step into IsMeterReadingProcessed condition or else.
                result += _accountServicePositions.CollateServicePositionData ( _accountService, bill.BillFromDate, row );
                // Result accumulates, so after any failed row this block is skipped and the loop
                // breaks below.
                if ( result.IsSuccess )
                {
                    // The lowest READING is kept together with the BLUSAGE of that same row.
                    // Example: readings 1200 then 1150 leave LowestReading 1150 and the second
                    // row's usage.
                    var currentReading = Converter.CastToDouble ( row[ "READING" ] );
                    if ( _accountService.LowestReading == NullDefault.DoubleDefault || currentReading < _accountService.LowestReading )
                    {
                        _accountService.LowestReading = currentReading;
                        _accountService.LowestBillableUsage = Converter.CastToDouble ( row[ "BLUSAGE" ] );
                    }
                }

                // Stops at the first failing row; later rows are neither collated nor added to
                // LowestReading.
                if ( !result.IsSuccess )
                    break;
            }

            return result;
        }

        /// <summary>
        /// Returns the day count for usage proration. Normally this is BillingPeriodDays. When
        /// service started after the last billed read, it is the span to the latest read plus one
        /// day, as adjusted by the bill type. When service stopped inside the period but after the
        /// latest read, it is a plain span to the latest read plus one day.
        /// </summary>
        public int CalculateDaysBetweenReads ( Bill bill )
        {
            int daysBetweenReads;
            var lastBilledReadingDate = bill.LastBilledReadingDate;
            var readyToBillDate = AccountServicePositions.LatestReadyToBillReadDate;
            var isServiceStoppedSoReadDateChanged = false;
            var isLastBilledReadEqualOrGreaterServiceStart = false;

            // With no prior billed read, the span starts at the bill's from date.
            if ( lastBilledReadingDate.CompareTo ( NullDefault.DateTimeDefault ) == 0 )
            {
                lastBilledReadingDate = bill.BillFromDate;
            }

            // The second test uses the raw LastBilledReadingDate: it catches a start date later
            // than the bill's from date but earlier than the last billed read.
            if ( _accountService.ServiceStartDate.CompareTo ( lastBilledReadingDate ) > 0 ||
                 ( _accountService.ServiceStartDate.CompareTo ( bill.LastBilledReadingDate ) < 0 && _accountService.ServiceStartDate.CompareTo ( bill.BillFromDate ) > 0 ) )
            {
                lastBilledReadingDate = _accountService.ServiceStartDate;
                isLastBilledReadEqualOrGreaterServiceStart = true;
            }

            // Applies only when a stop date exists and falls before the bill's to date.
            if ( _accountService.ServiceStopDate.CompareTo ( NullDefault.DateTimeDefault ) != 0 && _accountService.ServiceStopDate.CompareTo ( bill.BillToDate ) < 0 )
            {
                if ( _accountService.ServiceStopDate <= readyToBillDate )
                {
                    readyToBillDate = _accountService.ServiceStopDate;
                    isServiceStoppedSoReadDateChanged = true;
                }
                else
                {
                    // Avoid calculating consuption when lastReadDate < LastBilledReadingDate.
                    var newToDate = readyToBillDate.AddDays ( 1 );
                    var newTimespan = newToDate.Subtract ( lastBilledReadingDate );
                    // Early return skips ModifyDatesForServiceStartStop. Example: last billed read
                    // Mar 1, latest read Mar 20, stop Mar 25, bill to Mar 31 gives Mar 21 minus
                    // Mar 1 = 20 days.
                    return newTimespan.Days;
                }
            }

            if ( isLastBilledReadEqualOrGreaterServiceStart || isServiceStoppedSoReadDateChanged )
            {
                // The added day makes the end date inclusive. Example: start Mar 10, latest read
                // Mar 31 gives Apr 1 minus Mar 10 = 22 days before the bill type adjusts the
                // dates.
                readyToBillDate = readyToBillDate.AddDays ( 1 );
                bill.BillType.ModifyDatesForServiceStartStop ( ref lastBilledReadingDate, ref readyToBillDate, isLastBilledReadEqualOrGreaterServiceStart,
                                                               isServiceStoppedSoReadDateChanged );
                daysBetweenReads = readyToBillDate.Subtract ( lastBilledReadingDate ).Days;
            }
            else
            {
                // Neither the start nor the stop falls inside the period, so the whole billing
                // period is used.
                daysBetweenReads = bill.BillingPeriodDays;
            }

            return daysBetweenReads;
        }

        /// <summary>
        /// Multiplies every position's consumption percentage as a fraction. Example: positions at
        /// 50 and 80 give 0.5 × 0.8 = 0.4. With no positions the result is
        /// NullDefault.DoubleDefault.
        /// </summary>
        public double CalculateAdjustedPercent ()
        {
            var adjustedPercent = NullDefault.DoubleDefault;

            AccountServicePosition servicePosition;

            foreach ( var servicePositionGroup in AccountServicePositions )
            {
                servicePosition = servicePositionGroup.Value;

                if ( servicePosition.ConsumptionPercentage == 0 )
                {
                    servicePosition.ConsumptionPercentage = 100;
                }

                // The first position starts the product; every later one multiplies into it.
                if ( adjustedPercent == NullDefault.DoubleDefault )
                {
                    adjustedPercent = servicePosition.ConsumptionPercentage / 100;
                }
                else
                {
                    adjustedPercent *= servicePosition.ConsumptionPercentage / 100;
                }
            }

            return adjustedPercent;
        }

        /// <summary>
        /// Weights each position's signed usage by its percentage, sums the results, then scales by
        /// the account service's own percentage. Example: 300 at 100% plus -50 at 100% gives 250;
        /// at an account percentage of 50 that becomes 125.
        /// </summary>
        private Result CalculateTotalBillableUsage ()
        {
            var result = Result.Success;

            var totalBillableUsage = NullDefault.DoubleDefault;

            try
            {
                foreach ( var servicePositionGroup in _accountServicePositions.Values )
                {
                    if ( servicePositionGroup.ConsumptionPercentage == 0 )
                    {
                        servicePositionGroup.ConsumptionPercentage = 100;
                    }

                    totalBillableUsage += servicePositionGroup.TotalBillableUsage * servicePositionGroup.ConsumptionPercentage / 100;
                }

                _accountService.TotalBillableUsage = totalBillableUsage * _accountService.ConsumptionPercentage / 100;
                // Writes to shared context, so it holds the percentage of whichever account
                // service was calculated most recently.
                BillGenerationContext.RateTableData.ServiceConsumptionPercentage = _accountService.ConsumptionPercentage;
            }
            catch ( Exception ex )
            {
                result += new
                    Result (
                        this, 2L, ResultSeverity.Error,
                        "Unable to find calculate the total billable usage of the account service in CalculateTotalBillableUsage(). AccountKey=" + _accountService.Account.AccountKey + ", AccountServiceKey=" +
                        _accountService.AccountServiceKey, ex );
            }

            return result;
        }


        /// <summary>
        /// Records each row's component key and, when CanAddMeterSize allows, its meter size.
        /// </summary>
        private void ProcessMeterKeysAndSizes ( DataRow unbilledMeterReading )
        {
            var meterSize = Converter.CastToString ( unbilledMeterReading[ "METERSZ" ] );
            // The size check runs before this row's COMPKEY is added. If the order were reversed,
            // the Contains test would always see the current row and reject every size.
            if ( CanAddMeterSize(meterSize, unbilledMeterReading) )
            {
                _meterSizes.Add ( meterSize );
            }
            _meterKeys.Add ( unbilledMeterReading[ "COMPKEY" ] );
        }

        /// <summary>
        /// Rejects a size when it is null or empty, when its component was already seen, when the
        /// row is subtractive, or when the meter has a removal date while any unbilled row has
        /// none.
        /// </summary>
        private bool CanAddMeterSize ( string meterSize, DataRow unbilledMeterReading )
        {
            if ( string.IsNullOrEmpty ( meterSize ) || _meterKeys.Contains ( unbilledMeterReading[ "COMPKEY" ] ) )
            {
                return false;
            }
            
            var subtractive = Converter.CastToString ( unbilledMeterReading[ "SUBTRACTIVE" ] );
            if ( subtractive != null && subtractive.Equals( "Y" ) )
            {
                return false;
            }

            // See if meter has been removed.
            if ( unbilledMeterReading[ "REMDT" ] != DBNull.Value )
            {
                // See if a new meter is in place.
                if ( UnbilledMeterReadings.Where ( x => x[ "REMDT" ] == DBNull.Value ).Count () > 0 )
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Clears the generated keys, stores the line item and bill used by the create methods, and
        /// queues tracked reads. Historical usage is queued only if that step succeeds.
        /// </summary>
        public Result CreateTrackedReads ( long lineItemKey, Bill bill )
        {
            var result = Result.Success;

            // Clearing prevents keys from an earlier call from becoming line-item tracked reads
            // for this line item.
            _assetTrackedReadingKeys.Clear ();

            LineItemKey = lineItemKey;
            Bill = bill;

            result += CreateMeterTrackReads ();

            if ( result.IsSuccess )
            {
                result += CreateAccountHistoricalUsage();
            }

            return result;
        }

        /// <summary>
        /// Creates the [Water / Sewer / Storm] Tracked Reads for given Meter Readings
        /// </summary>
        /// <remarks>
        /// This method exists due to a limitation in the SqlBuilderContext where it may only hold one inserted PK at a time per object instance
        /// </remarks>
        private Result CreateMeterTrackReads ()
        {            
            var result = Result.Success;

            // No need to attempt create reads if we don't have the meterreads to create them from
            if (AccountServicePositions.Count == 0)
            {
                // With no positions, only an active account ("A") is an error; any other status
                // returns success with nothing queued.
                if ( _accountService.Account.AccountStatus.Equals ( "A" ) )
                {
                    result += new Result ( this, 3L, ResultSeverity.Error, 
                                           "System Exception: Unbilled meter reading(s) exist for Accountkey=" + _accountService.Account.AccountKey + " and Account Service Key= " + _accountService.AccountServiceKey + 
                                           " and BillTypeKey=" + Bill.BillType.BillTypeKey + " BUT Account Service Positions list is empty! Possibly all readings returned occurred prior to Last Billed Read, Service Start or Billing Period From Date.");
                }
            }

            if (result.IsSuccess)
            {
                // One insert per reading key, using the tracked-read type that matches the
                // service's asset type.
                foreach (AccountServicePosition accountServicePosition in AccountServicePositions.Values)
                {
                    var meterReadings = accountServicePosition.MeterReadings;
                    foreach (var readingKey in meterReadings)
                    {
                        switch (_accountService.AssetType)
                        {
                            case ServiceDefinitionAssetType.Sewer:
                                result += CreateTrackReading<ISewerTrackedReading>(accountServicePosition, readingKey);
                                break;
                            case ServiceDefinitionAssetType.Storm:
                                result += CreateTrackReading<IStormTrackedReading>(accountServicePosition, readingKey);
                                break;
                            case ServiceDefinitionAssetType.Water:
                                result += CreateTrackReading<IWaterTrackedReading>(accountServicePosition, readingKey);
                                break;
                            default:
                                result += new Result(this, 2L, ResultSeverity.Error, "Un-recognized AssetType in CreateMeterTrackReads().");
                                break;
                        }

                        if (result.IsSuccess == false)
                        {
                            break;
                        }
                    }
                }
            }
            
            return result;
        }

        /// <summary>
        /// Gets or creates the shared insert builder for T and adds one row associated with this
        /// instance. Setup runs only when the builder is first created, so the PK delegate and
        /// handler registered then serve every ServiceMeterReading using that builder.
        /// </summary>
        private Result CreateTrackReading<T> ( AccountServicePosition accountServicePositionKey, int readingKey )
            where T : IComponent
        {
            var resAccount = Result.Success;

            var sqlBuilder = Bill.BuilderService.GetCreateBuilderFor<T>();
            if ( sqlBuilder == null )
            {
                sqlBuilder = Bill.BuilderService.CreateInsertBuilderFor<T>();
                // Each generated primary key is appended to the associated instance's
                // _assetTrackedReadingKeys. This is how keys reach CreateLineItemTrackReads.
                sqlBuilder.SetPkBindDelegate ( ( reading, pk ) => ( (ServiceMeterReading) reading )._assetTrackedReadingKeys.Add ( Converter.ConvertToInt32 ( pk ) ) );

                // attach an 'After Execution' handler to support processing
                //  associated objects that successfully inserted even if
                //  SaveChanges(false) resulted in a case where one or more
                //  insert statements failed due to (eg) a unique constraint 
                //  violation (error 2627) due to records in a previous batch
                //  already present on the DB  
                sqlBuilder.AfterExecution +=  (source, args) =>
                {
                    // get rid of dupe objects in result state (due to join with record being billed) ...
                    var uniqueObjSuccesses = args.GetSuccessfulObjects<ServiceMeterReading> ().Distinct();
                    // Distinct collapses repeated entries for the same instance, since several
                    // rows share one associated object.
                    var uniqueObjFailures = args.GetResultFailures<ServiceMeterReading>().Distinct();                  

                    // NOTE:  Only attempt to reprocess those Meter Readings that not meet dupe check for each account service position.  Otherwise, 
                    //  insert the tracked reads.
                    foreach (var successObject in uniqueObjSuccesses)
                    {
                        // Each instance whose tracked reads inserted now queues its line-item
                        // tracked reads.
                        resAccount += successObject.CreateLineItemTrackReads();
                    }
                    if (resAccount.IsSuccess)
                    {
                        // now process any associated objs that failed on SaveChanges - potentially resolvable
                        //  failures are unique contraint violations (which almost certainly means this bill has
                        //  already been run on a previous batch)
                        foreach (var failureObject in uniqueObjFailures )
                        {
                            // Looks for an instance with the same bill and account service whose
                            // insert succeeded.
                            var successObject = uniqueObjSuccesses.FirstOrDefault(s => s.Bill.BillKey == failureObject.AssociatedObject.Bill.BillKey
                                && s._accountService.AccountServiceKey == failureObject.AssociatedObject._accountService.AccountServiceKey);
                            // Only unique-constraint failures that have such a matching success
                            // are recovered; every other failure fails the bill.
                            if (successObject != null
                                && failureObject.FailedResult.Code == UniqueConstraintFailureCode)
                            {
                                // bill not processed due to unique constraint failure - these records are probably result of previous batch submission of bills on the same date
                                //  so will process the meterreads and create a line item tracked read for them
                                failureObject.AssociatedObject._assetTrackedReadingKeys.RemoveAll(x => x <= 1);
                                for (int revisedReadingKey = 0; revisedReadingKey < successObject._assetTrackedReadingKeys.Count; revisedReadingKey++)
                                {
                                    failureObject.AssociatedObject._assetTrackedReadingKeys.Add(successObject._assetTrackedReadingKeys[revisedReadingKey]);
                                }
                                if (resAccount.IsSuccess)
                                {
                                    resAccount += failureObject.AssociatedObject.CreateLineItemTrackReads();
                                }
                            
                            }
                            else
                            {
                                // log the failure and add the failed bill the failures collections
                                ProcessLog.Publish (
                                    ProcessLog.BillRunLog,
                                    "Unable to create readings for Bill " +
                                    failureObject.AssociatedObject.Bill.BillKey + ", Account " +
                                    failureObject.AssociatedObject.Bill.Account.AccountKey +
                                    " due to an insert failure.  This is possibly due to BillType storing by Service only and not by combo of Service and BillType." );

                                // Records the bill as failed in the shared context along with the
                                // insert failure.
                                BillGenerationContext.AddFailedBill ( failureObject.AssociatedObject.Bill, failureObject.FailedResult );
                            }
                        }    
                    }
                };
            }

            // BILLTYPEKEY is the bill type's key only when readings are tracked by bill type;
            // otherwise 1 is stored.
            sqlBuilder
                .AssociateWith ( this )
                .SetValueFor ( "READINGKEY", readingKey, typeof ( int ) )
                .SetValueFor ( "ACCOUNTKEY", _accountService.Account.AccountKey, typeof ( int ) )
                .SetValueFor ( "ACCTSERVICEPOSITIONKEY", accountServicePositionKey.ServicePositionKey, typeof ( int ) )
                .SetValueFor ( "BILLKEY", Bill.BillKey, typeof ( int ) )
                .SetValueFor ( "BILLTYPEKEY", ( Bill.BillType.TrackReadingsBilledBy == TrackReadingsBilledBy.BillType ? Bill.BillType.BillTypeKey : 1 ), typeof ( int ) )                    
                .SetValueFor ( "ADDBY", Bill.AccessUser.UserName, typeof ( string ) );

            return resAccount;
        }


        /// <summary>
        /// Queues one line-item tracked read per generated key greater than 1; with none, nothing
        /// is queued. Only the column for the service's asset type gets the key, and the other two
        /// get 1. Example: water key 501 stores WATERTRACKEDREADING 501, SEWERTRACKEDREADINGKEY 1
        /// and STORMTRACKEDREADING 1.
        /// </summary>
        private Result CreateLineItemTrackReads ()
        {
            var result = Result.Success;

            var lineItemReadingKeys = _assetTrackedReadingKeys.Where ( x => x > 1 );

            if (lineItemReadingKeys.Count() > 0)
            {
                var sqlBuilder = Bill.BuilderService.GetCreateBuilderFor<ILineItemTrackedRead>();
                if ( sqlBuilder == null )
                {
                    sqlBuilder = Bill.BuilderService.CreateInsertBuilderFor<ILineItemTrackedRead>();

                    // attach an 'After Execution' handler to support processing
                    //  associated objects that successfully inserted even if
                    //  SaveChanges(false) resulted in a case where one or more
                    //  insert statements failed due to (eg) a unique constraint 
                    //  violation (error 2627) 
                    sqlBuilder.AfterExecution += (source, args) =>
                    {
                        // get rid of dupe objects in result state (due to join with record being billed) ...
                        var uniqueObjFailures = args.GetResultFailures<ServiceMeterReading>().Distinct();
                        foreach (var failureObject in uniqueObjFailures)
                        {
                            // Unique-constraint failures are passed over here; any other failure
                            // is logged and the bill is marked failed.
                            if (failureObject.FailedResult.Code != UniqueConstraintFailureCode)
                            {
                                // log the failure just once and add the failed bill the failures collections
                                ProcessLog.Publish(
                                    ProcessLog.BillRunLog,
                                    "Unable to create lineitem tracked reads for Bill " +
                                    failureObject.AssociatedObject.Bill.BillKey + 
                                    " due to an insert failure." );

                                BillGenerationContext.AddFailedBill ( failureObject.AssociatedObject.Bill, failureObject.FailedResult );
                            }
                        }
                    };
                }

                foreach (var validReadingKey in lineItemReadingKeys)
                {
                    sqlBuilder
                        .AssociateWith(this)
                        .SetValueFor("LINEITEMKEY", LineItemKey, typeof(long))
                        .SetValueFor("SEWERTRACKEDREADINGKEY", (_accountService.AssetType == ServiceDefinitionAssetType.Sewer ? validReadingKey : 1), typeof(int))
                        .SetValueFor("STORMTRACKEDREADING", (_accountService.AssetType == ServiceDefinitionAssetType.Storm ? validReadingKey : 1), typeof(int))
                        .SetValueFor("WATERTRACKEDREADING", (_accountService.AssetType == ServiceDefinitionAssetType.Water ? validReadingKey : 1), typeof(int))
                        .SetValueFor("ADDBY", Bill.AccessUser.UserName, typeof(string));
                }
            }
            return result;
        }

        /// <summary>
        /// Queues one historical-usage row with the service's total billable usage, dated with the
        /// cloned bill run's bill date.
        /// </summary>
        private Result CreateAccountHistoricalUsage ()
        {
            var result = Result.Success;
            var usageDate = Bill.BillType.ClonedBillRun.BillDate;

            //	Check LineItemKey. If it is 1 then no consumption for the service has been generated.
            //      if this is a negative usage service then the AccountServiceKey will evaluate to 0 since
            //      the line item will not have been generated. In all other conditions the Account Service
            //      Key must be valid at this point and greater than 1.

            // still need this for negative usage service since we need to record the statistic usage
            if ( LineItemKey > 1 && _accountService.AccountServiceKey > 1 )
            {
                var sqlBuilder = Bill.BuilderService.GetCreateBuilderFor<IAccountHistoricalUsageDetail>();
                if ( sqlBuilder == null )
                {
                    sqlBuilder = Bill.BuilderService.CreateInsertBuilderFor<IAccountHistoricalUsageDetail>();

                    // Every insert failure for historical usage fails the bill, whatever its code.
                    sqlBuilder.AfterExecution += (source, args) =>
                        {
                            var uniqueObjFailures = args.GetResultFailures<ServiceMeterReading> ().Distinct();
                            foreach (var failureObject in uniqueObjFailures)
                            {                        
                                ProcessLog.Publish(
                                    ProcessLog.BillRunLog,
                                    "Unable to create readings for Bill " +
                                    failureObject.AssociatedObject.Bill.BillKey +
                                    " due to an insert failure.  This is possibly due to BillType storing by Service only and not by combo of Service and BillType." );                    

                                BillGenerationContext.AddFailedBill ( failureObject.AssociatedObject.Bill, failureObject.FailedResult );
                            }
                        };
                }

                sqlBuilder
                    .AssociateWith ( this )
                    .SetValueFor ( "LINEITEM", LineItemKey, typeof ( long ) )
                    .SetValueFor ( "ACCOUNTSERVICE", _accountService.AccountServiceKey, typeof ( int ) )
                    .SetValueFor ( "USAGE", _accountService.TotalBillableUsage, typeof ( int ) )
                    .SetValueFor ( "USAGEDATE", usageDate, typeof ( DateTime ) )
                    .SetValueFor ( "ADDBY", Bill.AccessUser.UserName, typeof ( string ) );
            }

            return result;
        }
    }
}
