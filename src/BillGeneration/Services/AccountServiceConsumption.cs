/*
 * Prices metered consumption for one account service and, when usage is negative, credits back
 * charges from earlier posted bills. CalculateAccountServiceRate runs the base calculation first.
 * It then prices billable usage either from measured consumption, optionally replaced or capped by
 * a winter average, or from a share of average annual consumption. Its inputs are written into the
 * shared BillGenerationContext.RateTableData. When HasNegativeUsage is set, the nested
 * AccountServiceNegCons reads earlier bills, readings and stored rate steps, reverses those steps
 * into negative calculation detail and line item rate parameters, and returns a credit total that
 * is added to LineItemAmount.
 */
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BatchProcesses.BillGeneration.LineItems.Utility;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Data.Provider.Dialect;
using Welririx.Resources.RateTable;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Services
{
    /// <summary>
    /// Calulates charges for usage based ie. Is Meter (not Other based AssetType) Services.
    /// </summary>
    public class AccountServiceConsumption : AccountService
    {
        /// <summary>
        /// Result code used for system exceptions.
        /// </summary>
        private const long SystemExceptionCode = 2519999L;

        /// <summary>
        /// Instance variable "_accountServiceNegCons", declared as type "AccountServiceNegCons", represents
        /// an object of type <see cref="AccountServiceNegCons">AccountServiceNegCons</see>.
        /// </summary>
        private AccountServiceNegCons _accountServiceNegCons;

        /// <summary>
        /// Gets or sets the negative consumption line item rate parameters.
        /// </summary>
        /// <value>The neg cons line item rate params.</value>
        public IList<DBParameterCollection> NegConsLineItemRateParams
        {
            // The list is created once in the constructor and never replaced, so every caller gets
            // the same instance. The nested credit processor appends one parameter set to it for
            // each credited rate row that has a nonzero amount.
            get
            {
                return _negConsLineItemRateParams;
            }
        }
        /// <summary>
        /// A instance variable "_negConsLineItemRateParams" for storing line item rate parameters for negative consumption.
        /// </summary>
        private readonly IList<DBParameterCollection> _negConsLineItemRateParams;

        /// <summary>
        /// Initializes a new instance of the AccountServiceConsumption class.
        /// </summary>
        /// <param name="account">The <see cref="Account">Account</see> to process.</param>
        /// <param name="assetType"><see cref="ServiceDefinitionAssetType">Service Asset Type</see> of the service being processed.</param>
        /// <param name="lineItemSetup"><see cref="ILineItemSetup">LineItemSetup</see> of the service being processed.</param>
        public AccountServiceConsumption(Account account, ServiceDefinitionAssetType assetType, ILineItemSetup lineItemSetup)
            : base(account, assetType, lineItemSetup)
        {
            // Created empty here so that BuildLineItemRates can append through
            // NegConsLineItemRateParams without a null check. Nothing in this class clears it, so
            // entries accumulate across calls made on the same instance.
            _negConsLineItemRateParams = new List<DBParameterCollection>();
        }

        /// <summary>
        /// Processes the consumption charge of the service.
        /// </summary>
        /// <param name="accountActivityRow">Usage <see cref="DataRow">DataRow</see>.</param>
        /// <param name="bill"><see cref="Bill">Bill</see> entity processing this service.</param>
        /// <returns>Indication of success/failure of the operation.</returns>
        /// <overrides><see cref="AccountService.CalculateAccountServiceRate" /></overrides>
        public override Result CalculateAccountServiceRate(DataRow accountActivityRow, Bill bill)
        {
            Result result = Result.Success;

            try
            {
                // The AMR handler is installed only when all three setup conditions hold: the
                // service is set up by usage, the rate change algorithm is ProrateUsageThenRate,
                // and the value formula's handler key is at most 1. In every other case the
                // context keeps whatever handler it already holds for the base calculation.
                if (LineItemSetup.ServiceBasedTypeIndicator == LineItemSetupSrvBasedOption.ByUsage &&
                    this.LineItemSetup.RateChangeAlgorithm == RateChangeAlgorithm.ProrateUsageThenRate &&
                    this.LineItemSetup.ValueFormula.HandlerKey <= 1)
                {
                    // The handler is built around this instance and stored on the shared
                    // RateTableData, so any rate calculation that reads that context during this
                    // call can reach it.
                    BillGenerationContext.RateTableData.RateChangeHandler = new AMRRateChangeHandler(this);
                }
                // The base calculation runs first, and its outcome decides whether this class's
                // own consumption pricing and credit processing run at all.
                result += base.CalculateAccountServiceRate(accountActivityRow, bill);

                if (result.IsSuccess)
                {
                    // When the base calculation has failed, consumption pricing and negative-usage
                    // credits are skipped, and the failed Result is returned without this class
                    // touching LineItemAmount.
                    result += ProcessAccountServiceActivity(bill, accountActivityRow);
                }
            }
            finally
            {
                // This runs in finally, so the handler is removed even when an exception escapes,
                // for example a ResultException from GetAvgAnnualConsumptionProxy. Without it, the
                // next service priced with the same shared context would still hold a handler
                // bound to this instance.
                BillGenerationContext.RateTableData.RateChangeHandler = null;
            }

            return result;

        }

        /// <summary>
        /// Saves the LineItemRate and calculationDetail information for service.
        /// </summary>
        /// <param name="lineItemKey">The lineItem key.</param>
        /// <param name="bill">The bill for which the lineItems are created.</param>
        /// <returns>Indication of success/failure of the operation.</returns>
        public override Result Save(long lineItemKey, Bill bill)
        {
            Result result = Result.Success;
            // Delegates wholly to the base Save with the same key and bill. Any credit calculation
            // detail added to the shared CalcDetailParams is already in that collection when the
            // base runs.
            result += base.Save(lineItemKey, bill);

            return result;
        }

        /// <summary>
        /// Processes the Account Service Activity.
        /// </summary>
        /// <param name="bill"><see cref="Bill">Bill</see> entity for executing this service.</param>
        /// <param name="accountActivityRow">Usage <see cref="DataRow">DataRow</see>.</param>
        /// <returns>Indication of success/failure of the operation.</returns>
        private Result ProcessAccountServiceActivity(Bill bill, DataRow accountActivityRow)
        {
            Result result = Result.Success;
            // Starts from the NullDefault decimal and collects, through the ref argument, the
            // signed credit amount built by the negative-consumption processor.
            decimal totalCreditLineItemAmount = NullDefault.DecimalDefault;

            // Normal pricing runs before any credit, so the credit total below is added to the
            // LineItemAmount that this pricing produced.
            result += CalculateServiceRate(bill, accountActivityRow);

            if (HasNegativeUsage)
            {
                // A new processor is created on every call, so its running usage totals and
                // flat-rate flag start fresh for each bill.
                _accountServiceNegCons = new AccountServiceNegCons(this);
                result += _accountServiceNegCons.ProcessNegativeConsumption(bill, ref totalCreditLineItemAmount);
                // Only a strictly negative credit total marks the bill as carrying a credit. A
                // zero total, for example when no earlier rate row produced an amount, leaves
                // HasCredit as it was.
                if (totalCreditLineItemAmount < 0)
                {
                    bill.HasCredit = true;
                }
            }

            // The credit is applied only when every step so far succeeded. For example, a
            // LineItemAmount of 40.00 and a credit of -25.50 leave 14.50. On failure the amount is
            // unchanged, though entries added before the failure stay in CalcDetailParams and
            // NegConsLineItemRateParams.
            if (result.IsSuccess && HasNegativeUsage)
            {
                LineItemAmount = LineItemAmount + totalCreditLineItemAmount;
            }

            return result;
        }

        /// <summary>
        /// Processes the Service Rate.
        /// </summary>
        /// <param name="bill">The Bill entity for executing this service.</param>
        /// <param name="accountActivityRow">The Usage DataRow.</param>
        /// <returns>Indication of success/failure of the operation.</returns>
        private Result CalculateServiceRate(Bill bill, DataRow accountActivityRow)
        {
            Result result = Result.Success;
         
            // RangeBasedUnits is set before the rate table parameters are loaded, so range-based
            // lookups made during loading see this service's billable usage. The winter-average
            // and annual paths may overwrite it later.
            BillGenerationContext.RateTableData.RangeBasedUnits = TotalBillableUsage;
            // A failure here is carried in result, but the calls below still run.
            result += LoadRateTableParams(bill, accountActivityRow);

            // Days between reads is worked out from the meter reading for this bill and stored on
            // the shared RateTableData for the charge calculation that follows.
            BillGenerationContext.RateTableData.DaysBetweenReads = ServiceMeterReading.CalculateDaysBetweenReads(bill);

            // Only meter-based services whose billable usage is at or above the NullDefault double
            // are priced on this path. Usage below it is not priced here, and
            // ProcessAccountServiceActivity handles negative usage through the credit path.
            if (IsMeterBased && TotalBillableUsage >= NullDefault.DoubleDefault)
            {
                result += ProcessConsumptionService(bill);
            }

            return result;
        }

        /// <summary>
        /// Processes the Consumption Base Service.
        /// </summary>
        /// <param name="bill">The Bill entity for executing this service.</param>
        /// <returns>Indication of success/failure of the operation.</returns>
        private Result ProcessConsumptionService(Bill bill)
        {
            Result result = Result.Success;

            // An AverageAnnualConsumption equal to the NullDefault double means no annual figure
            // is set, so the bill is priced from measured consumption. Any other value switches to
            // benchmark pricing from the annual figure.
            if (AverageAnnualConsumption == NullDefault.DoubleDefault)
            {
                result += ProcessConsumptionActivity(bill);
            }
            else
            {
                result += ProcessAverageAnnualConsumption();
            }

            return result;
        }

        /// <summary>
        /// Calculates the Consumption Service rate.
        /// </summary>
        /// <param name="bill">The Bill entity for executing this service.</param>
        /// <returns>Indication of success or failure of the operation.</returns>
        private Result ProcessConsumptionActivity(Bill bill)
        {
            Result result = Result.Success;
            // Winter averaging runs before the charge calculation because it can lower
            // TotalBillableUsage and RangeBasedUnits, and the charge calculation uses those
            // values.
            if (IsWinterAveraging)
            {
                result += ProcessWinterAverageActivity(bill);
            }
            // Runs whether or not winter averaging applied, using whatever usage is now held in
            // the shared RateTableData.
            result += CalculateConsumptionChargeAmount();
            return result;
        }

        /// <summary>
        /// Processes Winter Average.
        /// </summary>
        /// <param name="bill">The Bill entity for executing this service.</param>
        /// <returns>Indication of success or failure of the operation.</returns>
        private Result ProcessWinterAverageActivity(Bill bill)
        {
            Result result = Result.Success;

            // When the bill type asks for winter-average usage only, the average replaces usage
            // even if it is higher. Otherwise it acts as a cap: usage of 800 with an average of
            // 600 is priced on 600, while usage of 500 stays at 500.
            if (bill.BillType.IsUseWinterAverageUsageOnly)
            {
                TotalBillableUsage = WinterAverage;
            }
            else if (WinterAverage < TotalBillableUsage)
            {
                TotalBillableUsage = WinterAverage;
            }

            // Copies the possibly changed usage back into the shared range units. Without this,
            // the rate steps would still be chosen from the value set in CalculateServiceRate.
            BillGenerationContext.RateTableData.RangeBasedUnits = TotalBillableUsage;

            return result;
        }

        /// <summary>
        /// Processes Average Annual Consumption.
        /// </summary>
        /// <returns>Indication of success or failure of the operation.</returns>
        private Result ProcessAverageAnnualConsumption()
        {
            Result result = Result.Success;

            // The benchmark share multiplies three factors: the adjusted percent from the meter
            // reading, ConsumptionPercentage over 100, and the setup's DiscountPercentage over
            // 100. For example, 0.25 × 0.80 × 0.90 = 0.18, and an annual consumption of 12000 then
            // gives a benchmark of 2160.
            double percentDaysUsed = ServiceMeterReading.CalculateAdjustedPercent();
            percentDaysUsed = percentDaysUsed * (ConsumptionPercentage / 100d);
            // GetAvgAnnualConsumptionProxy throws a ResultException when the setup cannot be read.
            // Nothing here catches it, so it leaves through CalculateAccountServiceRate after that
            // method's finally block clears the rate change handler.
            percentDaysUsed = (GetAvgAnnualConsumptionProxy().DiscountPercentage / 100d) * percentDaysUsed;

            // The share is rounded to two decimals before the multiplication, so the benchmark
            // moves in steps of one hundredth of the annual figure. Math.Round with no mode
            // argument rounds an exact midpoint to the even digit.
            BillGenerationContext.RateTableData.BenchMarkedUsage = Math.Round(percentDaysUsed, 2) * AverageAnnualConsumption;
            // The range units stay on actual billable usage, while the benchmark usage is stored
            // separately for the percentage charge calculation.
            BillGenerationContext.RateTableData.RangeBasedUnits = TotalBillableUsage;

            // The annual path uses the percentage charge calculation, whereas the measured path
            // uses CalculateConsumptionChargeAmount.
            result += CalculatePercentageChargeAmount();

            return result;
        }

        /// <summary>
        /// Gets the AvgAnnConsProxy for the Account.
        /// </summary>
        /// <returns>The <see cref="AvgAnnConsSetupProxy">AvgAnnConsumption Setup</see> information.</returns>
        /// <exception cref="ResultException">The Result Object of the operation gets populated with details and an <see cref="Exception">Exception</see>  
        /// is thrown which gets caught in the top layers of the application.</exception>
        private IAvgAnnualConsumptionSetup GetAvgAnnualConsumptionProxy()
        {
            Result result = Result.Success;

            IAvgAnnualConsumptionSetup avgConsAdapter = null;

            try
            {
                // The cache lookup is keyed by the account key and reports its outcome through a
                // Result rather than a bool. A reported failure is turned into a thrown
                // ResultException below, so it never reaches the caller as a returned value.
                result += BillGenerationContext.CacheManager.AvgAnnConsProxyCache.TryGetValue(Account.AccountKey, out avgConsAdapter);
            }
            catch (Exception exception)
            {
                // An exception from the cache is wrapped with SystemExceptionCode and the original
                // exception, so it follows the same throw path as a failed lookup.
                result += new Result(this, SystemExceptionCode, ResultSeverity.Error, "System Exception. ", exception);
            }

            if (result.HasFailed)
            {
                throw new ResultException(result);
            }

            return avgConsAdapter;
        }

        /// <summary>
        /// This class is responsible for Negative Consumption Processing
        /// </summary>
        private class AccountServiceNegCons
        {
            /// <summary>
            /// Table name for Bill information.
            /// </summary>
            private const string BillTableName = "tblBill";

            /// <summary>
            /// Table name for Reading information.
            /// </summary>
            private const string ReadingTableName = "tblReading";

            /// <summary>
            /// Table name for Rate information.
            /// </summary>
            private const string LineItemRateTableName = "tblLineItemRate";

            /// <summary>
            /// Default unit of measure used in Welririx.
            /// </summary>
            private const string WelririxDefaultUom = "Cubic Feet";

            /// <summary>
            /// The Account Service consumption which has Negetive consmption records.
            /// </summary>
            private readonly AccountServiceConsumption _serviceConsumption;

            /// <summary>
            /// A instance variable "_creditedBillableUsage" for total usage units to be credited.
            /// </summary>
            private double _creditedBillableUsage = NullDefault.IntDefault;
            
            /// <summary>
            /// A instance variable "_totalCreditedBillableUsage" for total usage units credited in the current run.
            /// </summary>
            private double _totalCreditedBillableUsage = NullDefault.DoubleDefault;

            /// <summary>
            /// A instance variable "_calcDetailConvertedUnits" for total units of activity usage converted to rate unit and used to fill CalculationDetail record.
            /// </summary>
            private double _calcDetailConvertedUnits = NullDefault.DoubleDefault;

            /// <summary>
            /// The flag which controls whether flat rate was done.
            /// </summary>
            private bool _flatRateDone = NullDefault.BoolDefault;

            private string innerBillReadingFilter = string.Format(@"
SELECT {0}(Max(ReadDttm), Min(FirstReading)-1 )  AS ReadingDate,
       {0}(Max(BillDate), Min(FirstBillDate)) AS BillDate,
       Max(accountkey)                           AS AccountKey
FROM   (SELECT 	CASE
					WHEN SPINNER.METERREGISTERUSE = 0
							AND MeterReading.Reading <= @LowestReading THEN				/*****Low Register or No Compound*/
							ReadDttm 

					WHEN SPINNER.METERREGISTERUSE = 1
							AND MeterReading.HIGHREADING <= @LowestReading THEN			/*****High Register*/
					ReadDttm
					/*****Reading + ( HighReading x WaterMeterType.HighRegisterMultiplier / WaterMeterType.LowRegisterMultiplier )*****/
					WHEN SPINNER.METERREGISTERUSE = 2
							AND (MeterReading.Reading + ( ( MeterReading.HIGHREADING * WaterMeterType.HIGHREGMULTIPLIER ) / WaterMeterType.LOWREGMULTIPLIER ) ) <= @LowestReading THEN ReadDttm
					ELSE NULL
					END           AS ReadDttm,
					ReadDttm      AS FirstReading,

				CASE
					WHEN SPINNER.METERREGISTERUSE = 0
							AND MeterReading.Reading <= @LowestReading THEN				/*****Low Register or No Compound*/
					Bill.BillDate
					WHEN SPINNER.METERREGISTERUSE = 1
							AND MeterReading.HIGHREADING <= @LowestReading THEN			/*****High Register*/
					Bill.BillDate
					/*Reading + ( HighReading x WaterMeterType.HighRegisterMultiplier / WaterMeterType.LowRegisterMultiplier )*/
					WHEN SPINNER.METERREGISTERUSE = 2
							AND ( MeterReading.Reading + ( ( MeterReading.HIGHREADING * WaterMeterType.HIGHREGMULTIPLIER ) / WaterMeterType.LOWREGMULTIPLIER ) ) <= @LowestReading THEN Bill.BillDate
					ELSE NULL
					END           AS BillDate,

				Bill.BillDate AS FirstBillDate,

				bill.AccountKey

        FROM   BILLING.WATERTRACKEDREADING WaterTrackedReading
               INNER JOIN BILLING.BILL Bill ON Bill.BillKey = WaterTrackedReading.BillKey
               INNER JOIN ASSETMANAGEMENT_WATER.METERREADING MeterReading ON WaterTrackedReading.ReadingKey = MeterReading.ReadingKey
			   INNER JOIN BILLING.ACCOUNTSERVICEPOSITION SPINNER ON SPINNER.ACCOUNTSERVICEPOSITIONKEY = WaterTrackedReading.AcctServicePositionKey
			   INNER JOIN ASSETMANAGEMENT_WATER.COMPWMTR COMPMTR ON COMPMTR.COMPKEY = MeterReading.Compkey
			   INNER JOIN ASSETMANAGEMENT_WATER.WaterMeterType WaterMeterType ON WaterMeterType.code = COMPMTR.unittype
        WHERE  WaterTrackedReading.AccountKey = @AccountKey  and SPINNER.AccountServiceKey = @AccountServiceKey )innerfilter", Dialect.Current.RenderNullFunction());

            /// <summary>
            /// Initializes a new instance of the AccountServiceNegativeConsumption class.
            /// </summary>
            /// <param name="serviceConsumption">The AccountServiceConsumption object for which negative consumption needs to be calculated.</param>
            public AccountServiceNegCons(AccountServiceConsumption serviceConsumption)
            {
                // Keeps the parent consumption service. The credit steps read its usage, keys and
                // percentages through it, and write back LineItemUsage, LineItemAmount and its
                // parameter lists.
                _serviceConsumption = serviceConsumption;
            }

            /// <summary>
            /// Method used for calculating Negative Consumption.
            /// </summary>
            /// <param name="bill">The Current Bill entity.</param>
            /// <param name="totalCreditLineItemAmount">Return variable for total credited amount from line item.</param>
            /// <returns>Indication of success/failure of the operation.</returns>
            public Result ProcessNegativeConsumption(Bill bill, ref decimal totalCreditLineItemAmount)
            {
                Result result = Result.Success;
                // The flat-rate flag is reset on every call, so one flat-rate row is priced per
                // credit run rather than one per processor lifetime.
                _flatRateDone = NullDefault.BoolDefault;
                // Filled by LoadPreviouslyBilledInfo with tblBill, tblReading and, when readings
                // exist, tblLineItemRate, all linked through BillKey relations.
                DataSet previousBilledReadingInfo = new DataSet();

                result += LoadPreviouslyBilledInfo(bill, ref previousBilledReadingInfo);

                if (result.IsSuccess)
                {
                    // The usage to credit is computed once from the reading table and copied into
                    // _creditedBillableUsage. ProcessLineItemRatesForBill draws that copy down,
                    // while the total stays fixed for LineItemUsage.
                    _totalCreditedBillableUsage = CalculateCreditedBillableUsage(previousBilledReadingInfo.Tables[ReadingTableName]);
                    _creditedBillableUsage = _totalCreditedBillableUsage;

                    // Bills are visited in tblBill row order, which the query sorts by BillKey
                    // descending, so the highest bill key absorbs the credit first. The first
                    // failure stops the loop.
                    foreach (DataRow previousBilledInfoRow in previousBilledReadingInfo.Tables[BillTableName].Rows)
                    {
                        // GetChildRows follows the BillAndLineItemRate relation, so each bill sees
                        // only the rate rows whose BillKey matches its own.
                        result += ProcessLineItemRatesForBill(bill, previousBilledInfoRow.GetChildRows("BillAndLineItemRate"), ref totalCreditLineItemAmount);

                        if (result.HasFailed)
                        {
                            break;
                        }
                    }
                    // LineItemUsage is set from the fixed total rather than from the amount
                    // actually drawn down, and it is also set when the loop stopped on a failure.
                    _serviceConsumption.LineItemUsage = _totalCreditedBillableUsage * -1;
                }

                return result;
            }

            /// <summary>
            /// Calculate bill gereated from negative consumption.
            /// </summary>
            /// <param name="previousBilledReadingInfo">Previous reading info.</param>
            /// <returns>Billable usage value.</returns>
            private double CalculateCreditedBillableUsage(DataTable previousBilledReadingInfo)
            {
                double totalPrevBilledUsage = NullDefault.DoubleDefault;
                for (var i = 0; i < previousBilledReadingInfo.Rows.Count; i++)
                {
                    // Sums the BLUSAGECUBICFT column of every previously billed reading row;
                    // Converter.CastToDouble turns each cell into a double.
                    totalPrevBilledUsage = totalPrevBilledUsage + Converter.CastToDouble(previousBilledReadingInfo.Rows[i]["BLUSAGECUBICFT"]);
                }

                // Worked example: readings summing to 1000 with a ConsumptionPercentage of 100
                // give 1000 that should have been billed. With a TotalBillableUsage of -300 the
                // difference is 700, and the method returns 1000 - 700 = 300.
                double shouldHaveBeenBilledUsage = (totalPrevBilledUsage * _serviceConsumption.ConsumptionPercentage) / 100;
                double difference = shouldHaveBeenBilledUsage - Math.Abs(_serviceConsumption.TotalBillableUsage);

                return shouldHaveBeenBilledUsage - difference;

            }

            /// <summary>
            /// Process line item tables for a Bill.
            /// </summary>
            /// <param name="bill">The Bill for which the LineItemRates are being processed.</param>
            /// <param name="lineItemRateCollection">The LineItemRate collection for a Bill.</param>
            /// <param name="totalCreditLineItemAmount">Return parameter containing the Total Credited LineItemAmount.</param>
            /// <returns>Indication of success/failure of the operation.</returns>
            private Result ProcessLineItemRatesForBill(Bill bill, ICollection<DataRow> lineItemRateCollection, ref decimal totalCreditLineItemAmount)
            {
                Result result = Result.Success;

                try
                {
                    foreach (DataRow lineItemRateInfoRow in lineItemRateCollection)
                    {
                        // Each rate row credits at most what is still left to credit. For example,
                        // with 300 left and rows billed at 200 and 150, the first row credits 200
                        // and the second 100, leaving 0.
                        double billableUsageLineItem = Converter.CastToDouble(lineItemRateInfoRow["LR_BillableUsage"]);
                        billableUsageLineItem = _creditedBillableUsage > billableUsageLineItem ? billableUsageLineItem : _creditedBillableUsage;
                        // Rate type 1 rows are the ones that ProcessCalculationDetailRow prices
                        // through its flat-rate branch.
                        int rateType = Converter.CastToInt(lineItemRateInfoRow["RATETYPE"]);

                        // Rate type 1 rows are credited even after the remaining usage has run
                        // out, and they never reduce it, so they leave the usage to the stepped
                        // rows.
                        if (_creditedBillableUsage > NullDefault.DoubleDefault || rateType == 1)
                        {
                            result += CreditCalculationDetail(billableUsageLineItem, lineItemRateInfoRow, ref totalCreditLineItemAmount, bill);

                            if (result.HasFailed)
                            {
                                // The first failed row stops this bill's rows, and
                                // ProcessNegativeConsumption then stops its bill loop as well.
                                break;
                            }

                            if (rateType != 1)
                            {
                                _creditedBillableUsage = _creditedBillableUsage - billableUsageLineItem;
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // An exception from reading or converting row cells becomes a failed Result
                    // that carries the exception, so the caller's loop ends instead of the stack
                    // unwinding.
                    result += new Result(this, SystemExceptionCode, ResultSeverity.Error, "Unable to process Bill LineItemRate collection in ProcessBillLineItemRatesForBill().", exception);
                }

                return result;
            }

            /// <summary>
            /// Calculates amount based on previous rate and populate it in calculation detail for the account service.
            /// </summary>
            /// <param name="usageBilled">Usage value found in previous bill.</param>
            /// <param name="lineItemRate">Previous line item rate.</param>
            /// <param name="totalCreditLineItemAmount">Refrence variable to get credited amount.</param>
            /// <returns>Indication of success/failure of the operation.</returns>
            private Result CreditCalculationDetail(double usageBilled, DataRow lineItemRate, ref decimal totalCreditLineItemAmount, Bill bill)
            {
                Result result = Result.Success;

                // The negated usage before unit conversion is kept for @TOTALBILLABLEUSAGE, while
                // @CONVERTEDUNITS below uses the converted usage.
                _calcDetailConvertedUnits = usageBilled * -1;

                // Each credited rate row gets its own parameter collection, filled in a fixed
                // order: the copied rate header, then the ten step values, then the amounts,
                // defaults and dates.
                DBParameterCollection calculationDetailValues = new DBParameterCollection();
                PopulateCalcDetailQueryValues(lineItemRate, ref calculationDetailValues);

                decimal lineItemAmount = NullDefault.DecimalDefault;

                // The step sizes in ProcessCalculationDetailRow are compared against this
                // converted usage, not against the raw billed usage.
                double convertedUsage = ConvertToUnitOfMeasure(usageBilled, lineItemRate);

                result += ProcessCalculationDetailRow(convertedUsage, lineItemRate, ref lineItemAmount, ref calculationDetailValues);

                if (result.IsSuccess)
                {
                    // On success the row's amount is added to the running total, even when that
                    // amount is zero.
                    totalCreditLineItemAmount = totalCreditLineItemAmount + lineItemAmount;

                    // A zero amount records nothing: no calculation detail and no line item rate
                    // parameters are added for this row.
                    if (lineItemAmount != 0)
                    {
                        // Both day counts are set to the current bill's billing period days, not
                        // to the days stored with the earlier calculation.
                        int totalBillableUsageDays = bill.BillingPeriodDays;

                        calculationDetailValues.Add(new DBParameter("@CONVERTEDUNITS", convertedUsage * -1, DbType.Double));
                        calculationDetailValues.Add(new DBParameter("@FULLAMT", lineItemAmount, DbType.Decimal));
                        PopulateCalcDetailDefaultValues(ref calculationDetailValues);
                        calculationDetailValues.Add(new DBParameter("@DAYSBETWEENREADS", totalBillableUsageDays, DbType.Int32));
                        calculationDetailValues.Add(new DBParameter("@SRVUSGDAYS", totalBillableUsageDays, DbType.Int32));
                        // When the stored effective date is null, the rate table detail's
                        // effective date is used instead. The effective-to date has no such
                        // fallback and is written as the null value when missing.
                        calculationDetailValues.Add(new DBParameter("@EFFDATE", ((lineItemRate["LR_EFFDATE"] == DBNull.Value) ? lineItemRate["LR_RTDEFFDATE"] : Convert.ToDateTime(lineItemRate["LR_EFFDATE"])), System.Data.DbType.DateTime));
                        calculationDetailValues.Add(new DBParameter("@EFFTODATE", ((lineItemRate["LR_EFFTODATE"] == DBNull.Value) ? lineItemRate["LR_EFFTODATE"] : Convert.ToDateTime(lineItemRate["LR_EFFTODATE"])), System.Data.DbType.DateTime));
                        calculationDetailValues.Add(new DBParameter("@ADDBY", bill.AccessUser.UserName, DbType.String));
                        calculationDetailValues.Add(new DBParameter("@TOTALBILLABLEUSAGE", _calcDetailConvertedUnits, DbType.Double));
                        calculationDetailValues.Add(new DBParameter("@BASEBILLABLEUSAGE", NullDefault.IntDefault, DbType.Int32));

                        // Appended to the parent's CalcDetailParams, the same collection that a
                        // later flat-rate row in this run clears.
                        _serviceConsumption.CalcDetailParams.Add(calculationDetailValues);

                        // The line item rate parameters are tied to the cloned bill run, not to
                        // the run of the earlier bill.
                        result += BuildLineItemRates(lineItemRate, bill.BillType.ClonedBillRun);
                    }
                }

                return result;
            }

            /// <summary>
            /// Populates DAL structure for rate based dataset.
            /// </summary>
            /// <param name="creditUsageToApply">The credit usage to be applied.</param>
            /// <param name="lineItemRate">Reference rate dataset row.</param>
            /// <param name="lineItemAmount">Returns amount based on credit usage applied to the rate.</param>
            /// <param name="fieldValues">Field name-values colleaction for calulation detail</param>
            /// <returns>Indication of success/failure of the operation.</returns>
            private Result ProcessCalculationDetailRow(double creditUsageToApply, DataRow lineItemRate, ref decimal lineItemAmount, ref DBParameterCollection fieldValues)
            {
                Result result = Result.Success;
                try
                {
                    int rateType = Converter.CastToInt(lineItemRate["RATETYPE"]);
                    // Only the first rate type 1 row in a credit run is priced this way.
                    // _flatRateDone is set once that pricing succeeds, so later flat-rate rows add
                    // only their step credits.
                    if (rateType == 1 && !_flatRateDone)
                    {
                        // The flat charge is priced by the parent's normal charge calculation with
                        // RangeBasedUnits forced to 0. The saved value is put back afterwards, so
                        // the stepped rows and later code see the original units.
                        double temp = BillGenerationContext.RateTableData.RangeBasedUnits;
                        BillGenerationContext.RateTableData.RangeBasedUnits = 0;
                        result += _serviceConsumption.CalculateConsumptionChargeAmount();
                        // The amount this produced becomes the starting credit amount for the row.
                        // The parent's LineItemAmount is then zeroed and CalcDetailParams cleared
                        // so the side calculation leaves no line amount or detail rows; any
                        // entries already in CalcDetailParams before this point are dropped as
                        // well.
                        lineItemAmount = _serviceConsumption.LineItemAmount;
                        _serviceConsumption.LineItemAmount = 0;
                        _serviceConsumption.CalcDetailParams.Clear();
                        BillGenerationContext.RateTableData.RangeBasedUnits = temp;

                        if (result.IsSuccess)
                        {
                            _flatRateDone = true;
                        }
                    }

                    if (result.IsSuccess)
                    {

                        // Steps are walked from 10 down to 1, so the highest step is credited
                        // first. Example: steps 1–3 of 100 units charged 10, 20 and 30, steps 4–10
                        // holding the NullDefault usage, and a credit of 250. Step 3 gives -30
                        // with 150 left, step 2 gives -20 with 50 left, and step 1 gives half of
                        // 10, -5, for a total of -55.
                        for (int counter = 10; counter >= 1; counter--)
                        {
                            int usage = Converter.CastToInt(lineItemRate["LR_RTUSG" + counter]);
                            decimal charge = Convert.ToDecimal(Converter.CastToDouble(lineItemRate["LR_RTCHG" + counter]));

                            // A step whose stored usage equals the NullDefault int is copied
                            // through unchanged and touches neither the amount nor the remaining
                            // credit.
                            if (usage == NullDefault.IntDefault)
                            {
                                fieldValues.Add(new DBParameter("@RTCHG" + counter, charge, DbType.Double));
                                fieldValues.Add(new DBParameter("@RTUSG" + counter, usage, DbType.Double));
                            }
                            else if (creditUsageToApply > usage && counter != 0)
                            {
                                // This step is wholly covered by the remaining credit, so it is
                                // reversed in full: charge and usage are negated, and the whole
                                // step is taken from the remaining credit.
                                charge = charge * -1;
                                fieldValues.Add(new DBParameter("@RTCHG" + counter, charge, DbType.Double));
                                fieldValues.Add(new DBParameter("@RTUSG" + counter, usage * -1, DbType.Double));
                                lineItemAmount = lineItemAmount + charge;

                                if (creditUsageToApply > NullDefault.IntDefault)
                                {
                                    creditUsageToApply = creditUsageToApply - usage;
                                }
                            }
                            else if (creditUsageToApply <= NullDefault.IntDefault)
                            {
                                // Once the credit is used up, each lower step is written with
                                // default charge and usage and adds nothing to the amount.
                                fieldValues.Add(new DBParameter("@RTCHG" + counter, NullDefault.DecimalDefault, DbType.Double));
                                fieldValues.Add(new DBParameter("@RTUSG" + counter, NullDefault.IntDefault, DbType.Double));
                            }
                            else
                            {
                                // A partly covered step is credited at the step's average unit
                                // price. For example, 40 units left on a 100-unit step charged 50
                                // gives 0.5 per unit, a credit of -20, and nothing left to credit.
                                double creditedUsage = creditUsageToApply > usage ? usage : creditUsageToApply;
                                decimal stepUnitPrice = GetStepRatePerUnit(usage, charge);
                                // The unit price is computed in decimal, but the multiplication
                                // runs in double and is cast back to decimal.
                                decimal stepCharge = (decimal)((double)stepUnitPrice * creditedUsage);
                                stepCharge = stepCharge * -1;
                                fieldValues.Add(new DBParameter("@RTCHG" + counter, stepCharge, DbType.Double));
                                fieldValues.Add(new DBParameter("@RTUSG" + counter, creditedUsage * -1, DbType.Double));
                                lineItemAmount = lineItemAmount + stepCharge;

                                if (creditUsageToApply > NullDefault.IntDefault)
                                {
                                    creditUsageToApply = creditUsageToApply - creditedUsage;
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any exception, including one from the parent's charge calculation in the
                    // flat-rate branch, is returned as a failed Result carrying the exception.
                    result += new Result(this, SystemExceptionCode, ResultSeverity.Error, "Error occrued while processing LineItemRate DataRow in ProcessLineItemRateRow().", exception);
                }

                return result;
            }

            /// <summary>
            /// Convert usage from activity unit to rate unit.
            /// </summary>
            /// <param name="usageBilled">Billed usage value.</param>
            /// <param name="lineItemRate">Line Item rate datarow.</param>
            /// <returns>Converted unit value.</returns>
            private double ConvertToUnitOfMeasure(double usageBilled, DataRow lineItemRate)
            {
                double convertedUnits = usageBilled;
                // The rate table detail is read from the cache by the stored detail key.
                // GetRateTableDetailProxy throws a ResultException when the lookup fails, and this
                // method does not catch it.
                IRateTableDetail rateTableDetail = GetRateTableDetailProxy(Converter.CastToInt(lineItemRate["LR_RATETABLEDETAILKEY"]));
                // RatePerUnit is set from the stored LR_RTUNIT before converting, so the
                // conversion uses the unit recorded with the earlier calculation.
                rateTableDetail.RatePerUnit = Converter.CastToInt(lineItemRate["LR_RTUNIT"]);
                // ConvertToUOM updates convertedUnits in place, with the default unit constant as
                // its unit argument.
                rateTableDetail.ConvertToUOM(ref convertedUnits, WelririxDefaultUom);
                return convertedUnits;
            }

            /// <summary>
            /// Gets the <see cref="RateTableDetailCacheProxy">RateTableDetailProxy</see> from Cache.
            /// </summary>
            /// <param name="detailKey">RateTableDetailKey.</param>
            /// <returns>The <see cref="RateTableDetailCacheProxy">RateTableDetailProxy</see> for the current detailKey.</returns>
            /// <exception cref="ResultException">The Result Object of the operation gets populated with details and an <see cref="Exception">Exception</see>  
            /// is thrown which gets caught in the top layers of the application.</exception>
            private IRateTableDetail GetRateTableDetailProxy(int detailKey)
            {
                Result result = Result.Success;

                IRateTableDetail rateTableDetailAdapter = null;

                try
                {
                    // The lookup is keyed by the rate table detail key. A failure, whether
                    // reported or thrown, is rethrown below as a ResultException instead of being
                    // returned.
                    result += BillGenerationContext.CacheManager.RateTableDetailProxyCache.TryGetValue(detailKey, out rateTableDetailAdapter);
                }
                catch (Exception exception)
                {
                    result += new Result(this, SystemExceptionCode, ResultSeverity.Error, "System Exception. ", exception);
                }

                if (result.HasFailed)
                {
                    throw new ResultException(result);
                }

                return rateTableDetailAdapter;
            }

            /// <summary>
            /// Calculates Step rate per unit.
            /// </summary>
            /// <param name="stepUsage">Usage allocated for a step.</param>
            /// <param name="stepCharge">Charge for a step.</param>
            /// <returns>Per unit charge.</returns>
            private static decimal GetStepRatePerUnit(int stepUsage, decimal stepCharge)
            {
                // Gives the average price per unit of a step: a step of 100 units charged 50 gives
                // 0.5. The int divisor is promoted to decimal, so the division is done in decimal.
                return Convert.ToDecimal(stepCharge / stepUsage);
            }

            /// <summary>
            /// Populates Calculation detail field-value collection.
            /// </summary>
            /// <param name="lineItemRate">Line Item rate datarow.</param>
            /// <param name="fieldValues">Field name-values colleaction for calulation detail</param>
            private static void PopulateCalcDetailQueryValues(DataRow lineItemRate, ref DBParameterCollection fieldValues)
            {
                // Copies the earlier calculation's rate header, so the credit row records the same
                // rate code, charge limits, unit, unit of measure and step count. Total usage days
                // is fixed at 0 and step-change proration is marked 'N'.
                fieldValues.Add(new DBParameter("@RTMAXCHG", Converter.ConvertToDecimal(lineItemRate["LR_RTMAXCHG"]), DbType.Decimal));
                fieldValues.Add(new DBParameter("@RTMINCHG", Converter.ConvertToDecimal(lineItemRate["LR_RTMINCHG"]), DbType.Decimal));
                fieldValues.Add(new DBParameter("@RTRATECODE", Converter.CastToString(lineItemRate["LR_RTRATECODE"]), DbType.String));
                fieldValues.Add(new DBParameter("@RTSTDDAYS", Converter.CastToInt(lineItemRate["LR_RTSTDDAYS"]), DbType.Int32));
                fieldValues.Add(new DBParameter("@RTUNIT", Converter.CastToInt(lineItemRate["LR_RTUNIT"]), DbType.Int32));
                fieldValues.Add(new DBParameter("@RTUOM", Converter.CastToString(lineItemRate["LR_RTUOM"]), DbType.String));
                fieldValues.Add(new DBParameter("@RTUSGDAYS", Converter.CastToInt(lineItemRate["LR_RTUSGDAYS"]), DbType.Int32));
                fieldValues.Add(new DBParameter("@NUMBEROFSTEPS", Converter.CastToInt(lineItemRate["LR_NUMBEROFSTEPS"]), DbType.Int32));
                fieldValues.Add(new DBParameter("@RATETABLEDETAILKEY", Converter.CastToInt(lineItemRate["LR_RATETABLEDETAILKEY"]), DbType.Int32));
                fieldValues.Add(new DBParameter("@TOTALUSAGEDAYS", 0, DbType.Int32));
                fieldValues.Add(new DBParameter("@ISPRORATESTEPSRATECHANGE", 'N', DbType.String));
            }

            /// <summary>
            /// Builds the Negative Consumption LineItemRate for the specified previous run.
            /// </summary>
            /// <param name="lineItemRate">The row that contains the LineItemRate values for a previous bill.</param>
            /// <param name="clonedBillRun">The cloned bill run which needs the negative consumption run.</param>
            /// <returns>Indication of success/failure of the operation.</returns>
            private Result BuildLineItemRates(DataRow lineItemRate, IBillRun clonedBillRun)
            {
                Result result = Result.Success;

                // One parameter set is added per credited row. It is built from the earlier row's
                // account, service, one-off charge, deposit and address service keys, together
                // with the cloned run's key and user name and fixed values for the other
                // arguments.
                _serviceConsumption.NegConsLineItemRateParams.Add(
                    LineItemRate.LoadLineItemRateParameters(Converter.CastToInt(lineItemRate["LR_ACCOUNTKEY"]), Converter.CastToInt(lineItemRate["LR_ACCOUNTSERVICEKEY"]), Converter.CastToInt(lineItemRate["LR_ONEOFFCHARGEKEY"]),
                         Converter.CastToInt(lineItemRate["LR_DEPOSITCHARGEKEY"]), 1L, clonedBillRun.BillRunKey,
                        clonedBillRun.UserInfo.UserName,
                        Converter.CastToInt(lineItemRate["LR_ADDRESSSERVICEKEY"]), 1,
                         NullDefault.DateTimeDefault, NullDefault.DateTimeDefault, 0, 0,
                        0, 0, 0.00m));
                return result;
            }

            /// <summary>
            /// Populates additional fields.
            /// </summary>
            /// <param name="fieldValues">Field name-values colleaction for calulation detail.</param>
            private static void PopulateCalcDetailDefaultValues(ref DBParameterCollection fieldValues)
            {
                // The proration amount and all ten proration step fields are written as defaults,
                // because the credit path computes no proration.
                fieldValues.Add(new DBParameter("@PRORATEAMT", NullDefault.DecimalDefault, DbType.Decimal));
                for (int counter = 1; counter <= 10; counter++)
                {
                    fieldValues.Add(new DBParameter("@RTPRORATESTEP" + counter, NullDefault.IntDefault, DbType.Decimal));
                }
            }

            /// <summary>
            /// Loads the Previously Billed Information for the account meter.
            /// </summary>
            /// <param name="bill">The Current Bill object.</param>
            /// <param name="previousBilledReadingInfo">The Dataset that will be populated with Service and Meter Reading information from the previous Bill.</param>
            /// <returns>Indication of success/failure of the operation.</returns>
            private Result LoadPreviouslyBilledInfo(Bill bill, ref DataSet previousBilledReadingInfo)
            {
                Result result = Result.Success;

                result += GetNegativeConsumedInfo(bill, ref previousBilledReadingInfo);

                if (result.IsSuccess)
                {
                    // With no previously posted bills, or no readings for them, there is nothing to
                    // credit back, so this is returned as an error.
                    if ((previousBilledReadingInfo.Tables[BillTableName] == null) ||
                        (previousBilledReadingInfo.Tables[BillTableName].Rows.Count == 0) ||
                        (previousBilledReadingInfo.Tables[LineItemRateTableName] == null))
                    {
                        result += new Result(this, SystemExceptionCode, ResultSeverity.Error,
                                              "Unable to load previously posted bills to process negative consumption in LoadPreviouslyBilledInfo().");
                    }
                    else
                    {
                        // BillKey in tblBill is the parent column of both relations. Relations.Add
                        // creates constraints by default, so BillKey must be unique in tblBill and
                        // every BillKey in tblReading and tblLineItemRate must appear there.
                        // Otherwise Add throws instead of returning a failed Result.
                        DataColumn parentBillKey = previousBilledReadingInfo.Tables[BillTableName].Columns["BillKey"];
                        DataColumn childReadingBillKey = previousBilledReadingInfo.Tables[ReadingTableName].Columns["BillKey"];
                        // The BillAndReading relation is built alongside BillAndLineItemRate, but
                        // only the line item rate relation is looked up by name, in
                        // ProcessNegativeConsumption.
                        DataRelation readingRelation = new DataRelation("BillAndReading", parentBillKey, childReadingBillKey);
                        previousBilledReadingInfo.Relations.Add(readingRelation);

                        // tblLineItemRate is added to the set only when readings were found; the
                        // check above ensures it is present before this lookup.
                        DataColumn childLineItemRateBillKey = previousBilledReadingInfo.Tables[LineItemRateTableName].Columns["BillKey"];
                        DataRelation lineItemRateRelation = new DataRelation("BillAndLineItemRate", parentBillKey, childLineItemRateBillKey);
                        previousBilledReadingInfo.Relations.Add(lineItemRateRelation);
                    }
                }

                return result;
            }

            /// <summary>
            /// Retrieves the Negative Consumption information for an Account Service.
            /// </summary>
            /// <param name="bill">The Bill for which the reading information is retrieved.</param>
            /// <param name="previousBilledReadingInfo">Previously Billed negative consumption information.</param>
            /// <returns>Indication of success/failure of the operation.</returns>
            private Result GetNegativeConsumedInfo(Bill bill, ref DataSet previousBilledReadingInfo)
            {
                Result result = Result.Success;

                DataSet previousBilledServiceInfo = new DataSet();
                DataSet previousReadingInfo = new DataSet();
                DataSet previousLineItemRateInfo = new DataSet();

                // The bill query runs first and gates the others. With no earlier posted bill, the
                // reading and rate queries are skipped and no table is added, which
                // LoadPreviouslyBilledInfo then reports as a failure.
                result += GetNegativeConsumedServicePreviousBilledInfo(bill, ref previousBilledServiceInfo);

                if (result.IsSuccess && previousBilledServiceInfo.Tables[0].Rows.Count > NullDefault.IntDefault)
                {
                    // The rate query runs only when the reading query succeeded.
                    result += GetNegativeConsumedServiceReadingInfo(bill, ref previousReadingInfo);
                    if (result.IsSuccess)
                    {
                        result += GetNegativeConsumedServiceRateInfo(bill, ref previousLineItemRateInfo);
                    }

                    if (result.IsSuccess)
                    {
                        previousBilledServiceInfo.Tables[0].TableName = BillTableName;
                        // Each table is copied because a DataTable that belongs to one DataSet
                        // cannot be added to another. Renaming first gives the copies the names
                        // that the rest of the class looks up.
                        previousBilledReadingInfo.Tables.Add(previousBilledServiceInfo.Tables[0].Copy());
                        previousReadingInfo.Tables[0].TableName = ReadingTableName;
                        previousBilledReadingInfo.Tables.Add(previousReadingInfo.Tables[0].Copy());

                        // The rate table is added only when readings exist, which is why
                        // LoadPreviouslyBilledInfo checks tblLineItemRate for null.
                        if (previousReadingInfo.Tables[0].Rows.Count > NullDefault.IntDefault)
                        {
                            previousLineItemRateInfo.Tables[0].TableName = LineItemRateTableName;
                            previousBilledReadingInfo.Tables.Add(previousLineItemRateInfo.Tables[0].Copy());
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Retrieves previously billed service information for the service.
            /// </summary>
            /// <param name="bill">The Bill for which the meter information is retrieved.</param>
            /// <param name="previousBilledInfo">The client <see cref="DataTable">DataSet</see> it is a return parameter.</param>
            /// <returns>Indication of success/failure of the operation.</returns>
            private Result GetNegativeConsumedServicePreviousBilledInfo(Bill bill, ref DataSet previousBilledInfo)
            {
                Result result = Result.Success;
                StringBuilder parametersClause = new StringBuilder();
                StringBuilder dynamicWhereClause = new StringBuilder();
                StringBuilder orderByClause = new StringBuilder();

                // @BillDate is the cloned run's context date for a cancel-and-rebill and the
                // cloned run's bill date otherwise. Only posted bills dated strictly before it are
                // read, and all three queries use the same rule.
                DBParameterCollection whereClauseParameters = new DBParameterCollection()
                                                {
                                                    new DBParameter("@AccountKey", _serviceConsumption.Account.AccountKey, DbType.Int32),
            new DBParameter("@BillDate", bill.BillType.ClonedBillRun.IsCancelReBill ? bill.BillType.ClonedBillRun.GetBillGenerationsContextDate() : bill.BillType.ClonedBillRun.BillDate, DbType.DateTime),
                                                    new DBParameter("@LowestReading", _serviceConsumption.LowestReading, DbType.Double),
                                                    new DBParameter("@CompAddressKey",_serviceConsumption.AddressServicekey, DbType.Int32),
                                                    new DBParameter("@CompPositionKey",_serviceConsumption.ServiceMeterReading.AccountServicePositions.FirstServicePositionKey, DbType.Int32),
                                                    new DBParameter("@ServiceAssetType",(int)_serviceConsumption.AssetType, DbType.Int32),
                                                    new DBParameter("@AccountServiceKey", _serviceConsumption.AccountServiceKey, DbType.Int32)
                                                };

                // Selects each earlier bill for this account whose tracked readings are on the
                // first service position, with a bill date on or after T.BillDate and a read date
                // after T.ReadingDate. Grouping returns one row per bill.
                parametersClause.Append(" SELECT * FROM ( ");
                parametersClause.Append(" SELECT Bill.BillKey, Bill.BillPerToDate, Bill.BillDate ");
                parametersClause.Append(" FROM BILLING.ACCOUNT Account  ");
                parametersClause.Append(" INNER JOIN BILLING.BILL Bill ON Bill.AccountKey = Account.AccountKey ");
                parametersClause.Append(" INNER JOIN BILLING.WATERTRACKEDREADING WaterTrackedReading ON WaterTrackedReading.BillKey = Bill.BillKey ");
                parametersClause.Append(" INNER JOIN ASSETMANAGEMENT_WATER.METERREADING MeterReading ON MeterReading.ReadingKey = WaterTrackedReading.ReadingKey ");
                parametersClause.Append(" INNER JOIN (" + innerBillReadingFilter + ")T on Account.AccountKey=T.Accountkey ");

                // Determine if account has reads for same spinner and occurred since the spiner was moved away (ie. there are reads for same spinner on another account).
                dynamicWhereClause.Append(" WHERE Account.AccountKey=@AccountKey");
                dynamicWhereClause.Append("  AND WaterTrackedReading.AcctServicePositionKey=@CompPositionKey");
                dynamicWhereClause.Append(" AND Bill.POSTEDTTM IS NOT NULL ");
                dynamicWhereClause.Append(" AND Bill.BillDate<@BillDate");
                dynamicWhereClause.Append(" AND Bill.BillDate >= T.BillDate");
                dynamicWhereClause.Append(" AND MeterReading.ReadDttm > T.ReadingDate ");
                dynamicWhereClause.Append(" GROUP BY Bill.BillKey, Bill.BillPerToDate, Bill.BillDate");
                dynamicWhereClause.Append(" ) Main ");
                // The outer filter keeps rows only when no other active account has a service
                // position at the same address and position for the same asset type. If such an
                // account exists, every row is dropped and no credit is made.
                dynamicWhereClause.Append(" WHERE ( SELECT COUNT(*) FROM ");
                dynamicWhereClause.Append(" BILLING.ACCOUNTSERVICEPOSITION SP INNER JOIN BILLING.ACCOUNTSERVICE S ");
                dynamicWhereClause.Append(" ON SP.ACCOUNTSERVICEKEY=S.ACCOUNTSERVICEKEY INNER JOIN BILLING.SERVICEOPTIONS SO ");
                dynamicWhereClause.Append(" ON SO.ServiceOptionsKey=S.ServiceOptionsKey ");
                dynamicWhereClause.Append(" INNER JOIN BILLING.ACCOUNT A ON A.AccountKey=S.AccountKey ");
                dynamicWhereClause.Append(" WHERE SP.Addrkey=@CompAddressKey AND SP.Position=@CompPositionKey");
                dynamicWhereClause.Append(" AND SO.AssetType=@ServiceAssetType");
                dynamicWhereClause.Append(" AND A.AccountKey<>@AccountKey AND A.AccountStatus='A'");
                dynamicWhereClause.Append(" )=0 ");
                // Sorted by BillKey descending, which is the order ProcessNegativeConsumption
                // credits bills in.
                orderByClause.Append(" ORDER BY BillKey DESC, BillPerToDate DESC ");

                // The three clauses are joined in order. Values are passed as parameters, while
                // innerBillReadingFilter is spliced into the query text.
                result += DatabaseOperations.ExecuteSelectQuery(parametersClause.ToString() + dynamicWhereClause.ToString() + orderByClause.ToString(), whereClauseParameters, bill.AccessUser, ref previousBilledInfo);

                return result;
            }

            /// <summary>
            /// Retrieves reading history for the service.
            /// </summary>
            /// <param name="bill">The Bill for which the meter information is retrieved.</param>
            /// <param name="serviceReadingInfo">The client <see cref="DataTable">DataSet</see> it is a return parameter.</param>
            /// <returns>Indication of success/failure of the operation.</returns>
            private Result GetNegativeConsumedServiceReadingInfo(Bill bill, ref DataSet serviceReadingInfo)
            {
                Result result = Result.Success;

                StringBuilder parametersClause = new StringBuilder();
                StringBuilder dynamicWhereClause = new StringBuilder();
                StringBuilder orderByClause = new StringBuilder();

                // Same parameter set as the bill query plus @CompKey, which takes only the
                // service's first meter key, so readings from other meters on the service are not
                // matched.
                var whereClauseParameters = new DBParameterCollection()
                                                {
                                                    new DBParameter("@AccountKey", _serviceConsumption.Account.AccountKey, DbType.Int32),
                                                    new DBParameter("@AccountServiceKey", _serviceConsumption.AccountServiceKey, DbType.Int32),
                                                    new DBParameter("@CompKey", _serviceConsumption.ServiceMeterReading.MeterKeys[0], DbType.Int32),
    new DBParameter("@BillDate", bill.BillType.ClonedBillRun.IsCancelReBill ? bill.BillType.ClonedBillRun.GetBillGenerationsContextDate() : bill.BillType.ClonedBillRun.BillDate, System.Data.DbType.DateTime),
                                                    new DBParameter("@LowestReading", _serviceConsumption.LowestReading, DbType.Double),
                                                    new DBParameter("@CompAddressKey",_serviceConsumption.AddressServicekey, DbType.Int32),
                                                    new DBParameter("@CompPositionKey",_serviceConsumption.ServiceMeterReading.AccountServicePositions.FirstServicePositionKey, DbType.Int32),
                                                    new DBParameter("@ServiceAssetType",(int)_serviceConsumption.AssetType, DbType.Int32)
                                                };

                parametersClause.Append(" SELECT * FROM ( ");
                // Returns one row per bill and reading with its billed usage; BLUSAGECUBICFT is
                // the column that CalculateCreditedBillableUsage sums.
                parametersClause.Append(" SELECT DISTINCT(Bill.BillKey), Bill.BillPerToDate, Bill.BillDate, MeterReading.ReadDttm,MeterReading.Reading, MeterReading.BLUsage, MeterReading.BLUSAGECUBICFT ");
                parametersClause.Append(" FROM BILLING.ACCOUNT Account  ");
                parametersClause.Append(" INNER JOIN BILLING.ACCOUNTSERVICE Service ON Service.AccountKey = Account.AccountKey ");
                parametersClause.Append(" INNER JOIN BILLING.ACCOUNTSERVICEPOSITION ServicePosition ON ServicePosition.AccountServiceKey = Service.AccountServiceKey");
                parametersClause.Append(" INNER JOIN BILLING.BILL Bill ON Bill.AccountKey = Account.AccountKey ");
                parametersClause.Append(" INNER JOIN BILLING.LINEITEM LineItem ON LineItem.BillKey = Bill.BillKey AND LineItem.AccountServiceKey=Service.AccountServiceKey ");
                parametersClause.Append(" INNER JOIN BILLING.WATERTRACKEDREADING WaterTrackedReading ON WaterTrackedReading.BillKey = Bill.BillKey ");
                parametersClause.Append(" AND WaterTrackedReading.Acctservicepositionkey = ServicePosition.Accountservicepositionkey  ");
                parametersClause.Append(" INNER JOIN ASSETMANAGEMENT_WATER.METERREADING MeterReading ON MeterReading.ReadingKey = WaterTrackedReading.ReadingKey ");
                parametersClause.Append(" INNER JOIN (" + innerBillReadingFilter + ")T on Account.AccountKey=T.Accountkey ");

                dynamicWhereClause.Append(" WHERE Account.AccountKey=@AccountKey AND Service.AccountServiceKey =@AccountServiceKey");
                dynamicWhereClause.Append(" AND MeterReading.CompKey=@CompKey AND Bill.POSTEDTTM IS NOT NULL ");
                dynamicWhereClause.Append(" AND Bill.BillDate<@BillDate");
                dynamicWhereClause.Append(" AND Bill.BillDate >= T.BillDate");
                dynamicWhereClause.Append(" AND MeterReading.ReadDttm > T.ReadingDate ");
                dynamicWhereClause.Append(" GROUP BY Bill.BillKey, Bill.BillPerToDate, Bill.BillDate, MeterReading.ReadDttm,MeterReading.Reading, MeterReading.BLUsage, MeterReading.BLUSAGECUBICFT ");
                dynamicWhereClause.Append(" ) Main ");
                dynamicWhereClause.Append(" WHERE ( SELECT COUNT(*) FROM ");
                dynamicWhereClause.Append(" BILLING.ACCOUNTSERVICEPOSITION SP INNER JOIN BILLING.ACCOUNTSERVICE S ");
                dynamicWhereClause.Append(" ON SP.ACCOUNTSERVICEKEY=S.ACCOUNTSERVICEKEY INNER JOIN BILLING.SERVICEOPTIONS SO ");
                dynamicWhereClause.Append(" ON SO.ServiceOptionsKey=S.ServiceOptionsKey ");
                dynamicWhereClause.Append(" INNER JOIN BILLING.ACCOUNT A ON A.AccountKey=S.AccountKey ");
                dynamicWhereClause.Append(" WHERE SP.Addrkey=@CompAddressKey AND SP.Position=@CompPositionKey");
                dynamicWhereClause.Append(" AND SO.AssetType=@ServiceAssetType");
                dynamicWhereClause.Append(" AND A.AccountKey<>@AccountKey AND A.AccountStatus='A'");
                dynamicWhereClause.Append(" )=0 ");
                // Sorted by highest bill key first, then latest read date within each bill.
                orderByClause.Append(" ORDER BY BillKey DESC, BillPerToDate DESC, ReadDttm DESC ");

                result += DatabaseOperations.ExecuteSelectQuery(parametersClause.ToString() + dynamicWhereClause.ToString() + orderByClause.ToString(), whereClauseParameters, bill.AccessUser, ref serviceReadingInfo);

                return result;
            }

            /// <summary>
            /// Retrieves Rate information for the account service.
            /// </summary>
            /// <param name="bill">The Bill for which the rate information is retrieved.</param>
            /// <param name="serviceRateInfo">The client <see cref="DataTable">DataSet</see> it is a return parameter.</param>
            /// <returns>Indication of success/failure of the operation.</returns>
            private Result GetNegativeConsumedServiceRateInfo(Bill bill, ref DataSet serviceRateInfo)
            {
                Result result = Result.Success;
                var whereClauseParameters = new DBParameterCollection()
                                                {
                                                    new DBParameter("@AccountKey", _serviceConsumption.Account.AccountKey, DbType.Int32),
                                                    new DBParameter("@AccountServiceKey", _serviceConsumption.AccountServiceKey, DbType.Int32),
                                                    new DBParameter("@BillDate", bill.BillType.ClonedBillRun.IsCancelReBill ? bill.BillType.ClonedBillRun.GetBillGenerationsContextDate() : bill.BillType.ClonedBillRun.BillDate, DbType.DateTime),
                                                    new DBParameter("@LowestReading", _serviceConsumption.LowestReading, DbType.Double),
                                                    new DBParameter("@CompAddressKey",_serviceConsumption.AddressServicekey, DbType.Int32),
                                                    new DBParameter("@CompPositionKey",_serviceConsumption.ServiceMeterReading.AccountServicePositions.FirstServicePositionKey, DbType.Int32),
                                                    new DBParameter("@ServiceAssetType",(int)_serviceConsumption.AssetType, DbType.Int32)
                                                };

                StringBuilder parametersClause = new StringBuilder();
                StringBuilder dynamicWhereClause = new StringBuilder();
                StringBuilder orderByClause = new StringBuilder();

                // Columns are aliased with an LR_ prefix to match the names read by
                // ProcessLineItemRatesForBill, CreditCalculationDetail and the populate methods.
                // RATETYPE keeps its own name, and LR_RTDEFFDATE supplies the fallback effective
                // date.
                parametersClause.Append(" SELECT BillKey, BillPerToDate, BillDate, LineItemKey, ");
                parametersClause.Append(" LR_ACCOUNTKEY, LR_ACCOUNTSERVICEKEY, LR_ADDRESSSERVICEKEY, LR_RTMAXCHG, LR_RTMINCHG, LR_RTRATECODE, LR_RTSTDDAYS, ");
                parametersClause.Append(" LR_RTUNIT, LR_RTUOM, LR_RTUSGDAYS, LR_ONEOFFCHARGEKEY, LR_NUMBEROFSTEPS,  LR_RATETABLEDETAILKEY, ");
                parametersClause.Append(" LR_DEPOSITCHARGEKEY,LR_CONVERTEDUNITS,LR_FULLAMT,LR_LINEITEMKEY,LR_BILLRUNKEY,LR_ADDBY, ");
                parametersClause.Append(" LR_RTCHG1,LR_RTUSG1,LR_RTCHG2,LR_RTUSG2,LR_RTCHG3,LR_RTUSG3,LR_RTCHG4,LR_RTUSG4,LR_RTCHG5,LR_RTUSG5, ");
                parametersClause.Append(" LR_RTCHG6,LR_RTUSG6,LR_RTCHG7,LR_RTUSG7,LR_RTCHG8,LR_RTUSG8,LR_RTCHG9,LR_RTUSG9,LR_RTCHG10,LR_RTUSG10,");
                parametersClause.Append(" LR_EffDate, LR_EffToDate, LR_BillableUsage, LR_RTDEFFDATE, RATETYPE ");

                parametersClause.Append(" FROM ( ");
                parametersClause.Append(" SELECT DISTINCT(Bill.BillKey), Bill.BillPerToDate, Bill.BillDate, LineItem.LineItemKey, ");
                parametersClause.Append(" LineItemRate.ACCOUNTKEY LR_ACCOUNTKEY, LineItemRate.ACCOUNTSERVICEKEY LR_ACCOUNTSERVICEKEY, ");
                parametersClause.Append(" LineItemRate.ADDRESSSERVICEKEY LR_ADDRESSSERVICEKEY, CalculationDetail.RTMAXCHG LR_RTMAXCHG, ");
                parametersClause.Append(" CalculationDetail.RTMINCHG LR_RTMINCHG, CalculationDetail.RTRATECODE LR_RTRATECODE, CalculationDetail.RTSTDDAYS LR_RTSTDDAYS,  ");
                parametersClause.Append(" CalculationDetail.RTUNIT LR_RTUNIT, CalculationDetail.RTUOM LR_RTUOM, CalculationDetail.RTUSGDAYS LR_RTUSGDAYS, ");
                parametersClause.Append(" LineItemRate.ONEOFFCHARGEKEY LR_ONEOFFCHARGEKEY, CalculationDetail.NUMBEROFSTEPS LR_NUMBEROFSTEPS,  ");
                parametersClause.Append(" CalculationDetail.RATETABLEDETAILKEY LR_RATETABLEDETAILKEY,  LineItemRate.DEPOSITCHARGEKEY LR_DEPOSITCHARGEKEY,");
                parametersClause.Append(" CalculationDetail.CONVERTEDUNITS LR_CONVERTEDUNITS,CalculationDetail.FULLAMT LR_FULLAMT,  LineItemRate.LINEITEMKEY LR_LINEITEMKEY,");
                parametersClause.Append(" LineItemRate.BILLRUNKEY LR_BILLRUNKEY,LineItemRate.ADDBY LR_ADDBY,     CalculationDetail.RTCHG1 LR_RTCHG1,CalculationDetail.RTUSG1 LR_RTUSG1,");
                parametersClause.Append(" CalculationDetail.RTCHG2 LR_RTCHG2,CalculationDetail.RTUSG2 LR_RTUSG2,  CalculationDetail.RTCHG3 LR_RTCHG3,CalculationDetail.RTUSG3 LR_RTUSG3,");
                parametersClause.Append(" CalculationDetail.RTCHG4 LR_RTCHG4,CalculationDetail.RTUSG4 LR_RTUSG4,  CalculationDetail.RTCHG5 LR_RTCHG5,CalculationDetail.RTUSG5 LR_RTUSG5,");
                parametersClause.Append(" CalculationDetail.RTCHG6 LR_RTCHG6,CalculationDetail.RTUSG6 LR_RTUSG6,  CalculationDetail.RTCHG7 LR_RTCHG7,CalculationDetail.RTUSG7 LR_RTUSG7,");
                parametersClause.Append(" CalculationDetail.RTCHG8 LR_RTCHG8,CalculationDetail.RTUSG8 LR_RTUSG8,  CalculationDetail.RTCHG9 LR_RTCHG9,CalculationDetail.RTUSG9 LR_RTUSG9,");
                parametersClause.Append(" CalculationDetail.RTCHG10 LR_RTCHG10,CalculationDetail.RTUSG10 LR_RTUSG10, ");
                parametersClause.Append(" CalculationDetail.EffDate LR_EffDate, CalculationDetail.EffToDate LR_EffToDate, CalculationDetail.TotalBillableUsage LR_BillableUsage, ");
                parametersClause.Append(" RTD.EFFECTIVEDATE as LR_RTDEFFDATE, RTD.SORTORDER, RTD.RATETYPE");

                parametersClause.Append(" FROM BILLING.ACCOUNT Account ");
                parametersClause.Append(" INNER JOIN BILLING.ACCOUNTSERVICE Service ON Service.AccountKey = Account.AccountKey ");
                parametersClause.Append(" INNER JOIN BILLING.ACCOUNTSERVICEPOSITION ServicePosition ON ServicePosition.AccountServiceKey = Service.AccountServiceKey");
                parametersClause.Append(" INNER JOIN BILLING.BILL Bill ON Bill.AccountKey = Account.AccountKey ");
                parametersClause.Append(" INNER JOIN BILLING.LINEITEM LineItem ON LineItem.BillKey = Bill.BillKey AND LineItem.AccountServiceKey=Service.AccountServiceKey");
                // Each line item rate is joined to its stored calculation detail and to the rate
                // table detail; these supply the ten step usages and charges that are reversed.
                parametersClause.Append(" INNER JOIN BILLING.LINEITEMRATE LineItemRate ON LineItemRate.LineItemKey=LineItem.LineItemKey AND LineItemRate.AccountServiceKey=Service.AccountServiceKey AND LineItemRate.AccountKey=Account.AccountKey ");
                parametersClause.Append(" INNER JOIN Resources_RateTable.CalculationDetail CalculationDetail ON CalculationDetail.CalculationDetailKey=LineItemRate.CalculationDetailKey ");
                parametersClause.Append(" INNER JOIN Resources_RateTable.RATETABLEDETAIL RTD ON RTD.RateTableDetailKey = CalculationDetail.RateTableDetailKey ");
                parametersClause.Append(" INNER JOIN BILLING.WATERTRACKEDREADING WaterTrackedReading ON WaterTrackedReading.BillKey = Bill.BillKey ");
                parametersClause.Append(" AND WaterTrackedReading.Acctservicepositionkey = ServicePosition.Accountservicepositionkey  ");
                parametersClause.Append(" INNER JOIN ASSETMANAGEMENT_WATER.METERREADING MeterReading ON MeterReading.ReadingKey = WaterTrackedReading.ReadingKey ");
                parametersClause.Append(" INNER JOIN (" + innerBillReadingFilter + ")T on Account.AccountKey=T.Accountkey ");

                dynamicWhereClause.Append(" WHERE Account.AccountKey=@AccountKey AND Service.AccountServiceKey=@AccountServiceKey");
                // Only rate detail types 5 and 1 are read, and type 1 rows take the flat-rate
                // branch in ProcessCalculationDetailRow. The two numbers are written into the
                // query text, not passed as parameters.
                dynamicWhereClause.Append(" AND ( RTD.RateType = " + 5 + "  OR RTD.RateType = " + 1 + " )");
                dynamicWhereClause.Append(" AND Bill.POSTEDTTM IS NOT NULL ");
                dynamicWhereClause.Append(" AND Bill.BillDate<@BillDate AND Bill.BillDate >= T.BillDate");
                dynamicWhereClause.Append(" AND MeterReading.ReadDttm > T.ReadingDate ");
                dynamicWhereClause.Append(" ) Main ");
                dynamicWhereClause.Append(" WHERE ( SELECT COUNT(*) FROM ");
                dynamicWhereClause.Append(" BILLING.ACCOUNTSERVICEPOSITION SP INNER JOIN BILLING.ACCOUNTSERVICE S ");
                dynamicWhereClause.Append(" ON SP.ACCOUNTSERVICEKEY =S.ACCOUNTSERVICEKEY INNER JOIN BILLING.SERVICEOPTIONS SO ");
                dynamicWhereClause.Append(" ON SO.ServiceOptionsKey=S.ServiceOptionsKey ");
                dynamicWhereClause.Append(" INNER JOIN BILLING.ACCOUNT A ON A.AccountKey=S.AccountKey ");
                dynamicWhereClause.Append(" WHERE SP.Addrkey=@CompAddressKey AND SP.Position=@CompPositionKey");
                dynamicWhereClause.Append(" AND SO.AssetType=@ServiceAssetType");
                dynamicWhereClause.Append(" AND A.AccountKey<>@AccountKey AND A.AccountStatus='A'");
                dynamicWhereClause.Append(" )=0 ");
                // Sorted by RATETYPE first, then by highest bill key, then by the rate detail's
                // sort order.
                orderByClause.Append(" ORDER BY RATETYPE, BillKey DESC, BillPerToDate DESC, SORTORDER ");

                // An empty result still adds tblLineItemRate when readings exist, but with no
                // rows; no bill then has child rate rows, and the credit total stays at its
                // starting value.
                result += DatabaseOperations.ExecuteSelectQuery(parametersClause.ToString() + dynamicWhereClause.ToString() + orderByClause.ToString(), whereClauseParameters, bill.AccessUser, ref serviceRateInfo);

                return result;
            }
        }
    }
}
