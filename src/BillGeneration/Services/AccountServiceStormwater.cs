/*
 * Adds impervious-area billing per parcel on top of the base account service charge. After the
 * base rate calculation succeeds, ProcessStormWaterDetails turns the unbilled reading rows into
 * ImperviousArea entries, each scaled by ImperviousPercentage and dated no earlier than the bill
 * start. ProcessStormWaterActivity then prices each entry through CalculateConsumptionChargeAmount
 * using the shared BillGenerationContext.RateTableData, and replaces LineItemAmount and
 * CalcDetailParams with the totals. Save later writes one LINEITEMIMPERVIOUSAREA row per entry
 * from the FromDate, ToDate and ChargeAmount set during pricing. Save therefore relies on
 * CalculateAccountServiceRate having already run on the same instance.
 */
namespace Welririx.Billing.BatchProcesses.BillGeneration.Services
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Data;

    using Welririx.Core;
    using Welririx.Core.Business;
    using Welririx.Core.Data;
    using Welririx.Core.AccessControl;

    using Welririx.Billing.BillingCommon;
    using Welririx.Billing.BatchProcesses.BillGeneration.Common;
    using Welririx.Resources.RateTable;
    using Welririx.Util.DataAccess.BillingCommon;

    public class AccountServiceStormWater : AccountService
    {
        #region Declarations...
        #region public classes...
        /// <summary>
        /// One priced area period for a parcel. EffectiveDate, ParcelKey and ImperviousAreaValue
        /// are set when readings are loaded; FromDate, ToDate and ChargeAmount stay at their
        /// defaults until ProcessStormWaterActivity fills them, and Save reads all six.
        /// </summary>
        public class ImperviousArea
        {
           #region public...
            public DateTime EffectiveDate { get; set; }
            public int ParcelKey { get; set; }
            public int ImperviousAreaValue { get; set; }
            public DateTime ToDate { get; set; }
            public DateTime FromDate { get; set; }
            public decimal ChargeAmount { get; set; }
            #endregion
        }
        #endregion
        #region public class
        /// <summary>
        /// Keys are insertion counters taken from _currentIndex, so key order is the order entries
        /// were added. The inherited indexer takes a key, not a position, so callers that read
        /// this[index] for index 0 to Count-1 depend on the keys running consecutively from 0.
        /// </summary>
        public class ImperviousAreaList : SortedList<int, ImperviousArea>
        {
            #region Declarations
            /// <summary>
            /// Next key to hand out; each Add uses it and then increments it, so keys stay
            /// consecutive while only the Add methods assign it.
            /// </summary>
            private int _currentIndex = NullDefault.IntDefault;
            #endregion

            #region public Properties
            /// <summary>
            /// Setting this moves where the next Add stores its item; pointing it at a key already
            /// in use makes the next Add throw, because SortedList.Add rejects duplicate keys.
            /// </summary>
            public int CurrentIndex
            {
                get
                {
                    return this._currentIndex;
                }
                set
                {
                    _currentIndex = value;
                }
            }
            #endregion
            #region public Methods
            /// <summary>stores the Impervious area</summary>
            /// <param name="accountServiceStormWater">accountServiceStormWater</param>
            public void Add(ImperviousArea accountServiceStormWater)
            {
                // Uses the counter as the key, so two adds of the same object give two separate
                // entries.
                base.Add(this._currentIndex, accountServiceStormWater);
                this._currentIndex++;
            }

            /// <summary>Overloaded method for the Impervious area</summary>
            /// <param name="effectiveDate">effectiveDate</param>
            /// <param name="parcelKey">parcelKey</param>
            /// <param name="imperviousAreaValue">imperviousAreaValue</param>
            public void Add(DateTime effectiveDate, int parcelKey, int imperviousAreaValue)
            {
                // Only the three loaded values are set here; the pricing fields are filled in
                // later by ProcessStormWaterActivity.
                ImperviousArea accountServiceStormWater = new ImperviousArea() {
                    EffectiveDate = effectiveDate,
                    ParcelKey = parcelKey,
                    ImperviousAreaValue = imperviousAreaValue
                };
                base.Add(this._currentIndex, accountServiceStormWater);
                this._currentIndex++;
            }

            /// <summary>stores a new Impervious area followed by the last stored item</summary>
            /// <param name="effectiveDate">effectiveDate</param>
            /// <param name="parcelKey">parcelKey</param>
            /// <param name="imperviousAreaValue">imperviousAreaValue</param>
            public void AddBeforeLastItem(DateTime effectiveDate, int parcelKey, int imperviousAreaValue)
            {
                ImperviousArea accountServiceStormWater = new ImperviousArea() {
                    EffectiveDate = effectiveDate,
                    ParcelKey = parcelKey,
                    ImperviousAreaValue = imperviousAreaValue
                };

                // Requires at least one stored item under key _currentIndex - 1, otherwise the key
                // lookup throws. Example: keys 0:A and 1:B plus new C end as 0:A, 1:C, 2:B.
                ImperviousArea lastImperviousArea = base[this._currentIndex - 1];
                // The new entry takes the last stored entry's place, and that entry moves after it.
                base[this._currentIndex - 1] = accountServiceStormWater;
                // Re-adding the displaced entry through Add gives it the next key and advances the
                // counter, so Count grows by exactly one.
                this.Add(lastImperviousArea);
            }
            #endregion
        }
        #endregion public class method
        #endregion

        #region Properties...
        #region private Objects
        /// <summary>
        /// Created once in the constructor and never replaced; entries accumulate for the life of
        /// the instance.
        /// </summary>
        private readonly ImperviousAreaList _imperviousAreas;
        #endregion
        #region public Method
        public ImperviousAreaList ImperviousAreas
        {
            get
            {
                return _imperviousAreas;
            }
        }
        #endregion
        #endregion

        #region Constructor "Initialisation"        
        /// <summary>constructor</summary>
        /// <param name="account">account</param>
        /// <param name="assetType">assetType</param>
        /// <param name="lineItemSetup">lineItemSetup</param>
        public AccountServiceStormWater(Account account, ServiceDefinitionAssetType assetType, ILineItemSetup lineItemSetup)
            : base(account, assetType, lineItemSetup)
        {
            this._imperviousAreas = new ImperviousAreaList();
        }
        #endregion
        #region Public Methods...
        #region Other
        /// <summary>
        /// The base calculation runs first; stormwater processing runs only if it succeeds,
        /// otherwise the failing result is returned and no impervious areas are added.
        /// </summary>
        public override Result CalculateAccountServiceRate(DataRow accountActivityRow, Bill bill)
        {
            Result result = Result.Success;
            
            result += base.CalculateAccountServiceRate(accountActivityRow, bill);
            if (result.IsSuccess)
            {
                result += this.ProcessStormWaterDetails(bill);
            }
            return result;
        }
        /// <summary>
        /// Impervious-area rows are inserted only after the base save succeeds, and they use the
        /// same lineItemKey.
        /// </summary>
        public override Result Save(long lineItemKey, Bill bill)
        {
            Result result = Result.Success;
            
            result += base.Save(lineItemKey, bill);
            if (result.IsSuccess)
            {
                result += this.CreateLineItemImperviousAreaRecords(lineItemKey, bill);
            }

            return result;
        }
        #endregion
        #endregion

        #region Private Methods...
        #region StormWaterDetails..
        /// <summary>Process the storm water details.</summary>
        /// <param name="bill">Bill.</param>
        /// <returns>Result.</returns>
        private Result ProcessStormWaterDetails(Bill bill)
        {
            Result result = Result.Success;
            DateTime effectiveDate;
            // ImperviousPercentage is read as a percentage, so 60 gives a factor of 0.6.
            double imperviousAreaPercentRate = ImperviousPercentage / 100d;

            // Each unbilled reading row yields at most one entry, added in row order.
            foreach (DataRow unBilledReadingRow in this.ServiceMeterReading.UnbilledMeterReadings)
            {
                int parcelKey = unBilledReadingRow["ParcelKey"].CastToInt();

                int imperviousAreaValue = unBilledReadingRow["ImperviousAreaValue"].CastToInt();
                int lotSize = unBilledReadingRow["LotSz"].CastToInt();
                // A row with no impervious area value but a lot size larger than
                // NullDefault.IntDefault falls back to the lot size, and only when its parcel
                // appears in exactly one unbilled row.
                if (imperviousAreaValue.Equals(NullDefault.IntDefault) && lotSize > NullDefault.IntDefault)
                {
                    int totalActiveParcels = NullDefault.IntDefault;
                    foreach (DataRow parcelRow in this.ServiceMeterReading.UnbilledMeterReadings)
                    {
                        if (parcelKey == parcelRow["ParcelKey"].CastToInt())
                        {
                            totalActiveParcels = totalActiveParcels + 1;
                        }
                    }

                    // The count includes the current row, so it is at least 1; a parcel with two
                    // or more rows gets no fallback entry from this row.
                    if (totalActiveParcels != 1)
                    {
                        continue;
                    }

                    imperviousAreaValue = lotSize;
                    // Fallback entries always start at the bill start date.
                    effectiveDate = bill.BillFromDate;
                }
                else
                {
                    effectiveDate = ((DateTime)unBilledReadingRow["EffectiveDate"]);
                    // Effective dates on or before the bill start are moved up to the bill start;
                    // later dates are kept, so a date one day after the start stays as it is.
                    if (effectiveDate.CompareTo(bill.BillFromDate) <= 0)
                    {
                        effectiveDate = bill.BillFromDate;
                    }
                }                

                // Applies to both branches. Example: an area of 1,234 at 60 percent gives 740.4,
                // which is floored to 740.
                imperviousAreaValue = Math.Floor(imperviousAreaValue.CastToDouble() * imperviousAreaPercentRate).CastToInt();
                _imperviousAreas.Add(effectiveDate, parcelKey, imperviousAreaValue);
            }

            if (result.IsSuccess)
            {
                // Pricing runs once, after every row has been turned into an entry.
                result += this.ProcessStormWaterActivity(bill);
            }

            return result;
        }

        /// <summary>Process the storm water activity.</summary>
        /// <param name="bill">Bill.</param>
        /// <returns>Result.</returns>
        private Result ProcessStormWaterActivity(Bill bill)
        {
            Result result = Result.Success;
            decimal cumulativeLineItemAmount = NullDefault.DecimalDefault;
            CalculationDetailParameters calculationDetailParameters = new CalculationDetailParameters();
            int currentParcelkey = NullDefault.IntDefault;

            // The billing period fields go onto the shared RateTableData that
            // CalculateConsumptionChargeAmount reads; NumberServiceDays set here survives only
            // when there are no entries, because the loop overwrites it for each one.
            BillGenerationContext.RateTableData.BillingPeriodFrom = bill.BillFromDate;
            BillGenerationContext.RateTableData.BillingPeriodTo = bill.BillToDate;
            BillGenerationContext.RateTableData.BillingPeriodDays = bill.BillingPeriodDays;
            BillGenerationContext.RateTableData.DaysBetweenReads = bill.BillingPeriodDays;
            BillGenerationContext.RateTableData.NumberServiceDays = this.CalculateNumberServiceDays(bill);

            // Reads entries through the key-based indexer, so index must match the keys assigned
            // by ImperviousAreaList.Add.
            for (int index = 0; index < this.ImperviousAreas.Count; index++)
            {
                BillGenerationContext.RateTableData.RangeBasedUnits = (double)this.ImperviousAreas[index].ImperviousAreaValue;
                int totalAreaParcelKey = this.ImperviousAreas[index].ParcelKey;

                // The first entry, or the first one after a change of parcel, runs to the service
                // expiry. Later entries for the same parcel end at the previous entry's
                // EffectiveDate, which assumes entries for one parcel sit next to each other.
                if (index == 0 || totalAreaParcelKey != currentParcelkey)
                {
                    this.ImperviousAreas[index].ToDate = base.ExpireDate;
                    currentParcelkey = totalAreaParcelKey;
                }
                else
                {
                    this.ImperviousAreas[index].ToDate = this.ImperviousAreas[index - 1].EffectiveDate;
                }

                // FromDate is always the service effective date, while the day count below starts
                // from the entry's own EffectiveDate.
                this.ImperviousAreas[index].FromDate = base.EffectiveDate;

                // Days are the overlap of the entry's EffectiveDate to ToDate with the service
                // period, as worked out in CalculateNumberImperviousAreaDays.
                BillGenerationContext.RateTableData.NumberServiceDays = this.CalculateNumberImperviousAreaDays(this.ImperviousAreas[index].EffectiveDate, this.ImperviousAreas[index].ToDate);

                // Prices this entry's units and days; the outcome is read back from
                // base.LineItemAmount and base.CalcDetailParams.
                result += this.CalculateConsumptionChargeAmount();
                
                if (result.IsSuccess)
                {
                    // The entry's amount is added to the running total and kept as its own
                    // ChargeAmount, which Save writes to the database.
                    cumulativeLineItemAmount = cumulativeLineItemAmount + base.LineItemAmount;
                    this.ImperviousAreas[index].ChargeAmount = base.LineItemAmount;
                    calculationDetailParameters.AddRange(base.CalcDetailParams);

                    if (base.CalcDetailParams is CalculationDetailParameters && calculationDetailParameters is CalculationDetailParameters)
                    {
                       ((CalculationDetailParameters)calculationDetailParameters).CopyAssociationsFrom((CalculationDetailParameters)base.CalcDetailParams);
                    }
                    // The base detail list is cleared after copying and the amount is reset, so
                    // the next entry starts from a cleared state.
                    base.CalcDetailParams.Clear();

                    base.LineItemAmount = NullDefault.DecimalDefault;
                }

                // Stops at the first failure; later entries keep default ToDate, FromDate and
                // ChargeAmount.
                if (!result.IsSuccess)
                {
                    break;
                }
            }

            // The total and the merged details replace the base values, so the line item reflects
            // every entry priced before any failure.
            base.LineItemAmount = cumulativeLineItemAmount;
            base.CalcDetailParams = calculationDetailParameters;            
            return result;
        }

        /// <summary>CalculateNumberImperviousAreaDays</summary>
        /// <param name="effectiveDate">effectiveDate.</param>
        /// <param name="effectiveToDate">effectiveToDate.</param>
        /// <returns>Number of service days.</returns>
        private int CalculateNumberImperviousAreaDays(DateTime effectiveDate, DateTime effectiveToDate)
        {
            // Clips the given range to the service period and counts the days inclusively.
            // Example: a service running from day 1 to day 30 and an entry from day 10 to day 40
            // clip to day 10 to day 30, which gives 21 days.
            DateTime computedEffectiveDate = base.EffectiveDate;
            DateTime computedEffectiveToDate = base.ExpireDate;

            int numberServiceDays = NullDefault.IntDefault;
            // The entry must start strictly before the service ends and end strictly after it
            // starts; ranges that touch on a single boundary day return NullDefault.IntDefault.
            if (effectiveDate.CompareTo(computedEffectiveToDate) < 0)
            {
                if (effectiveToDate.CompareTo(computedEffectiveDate) > 0)
                {
                    if (effectiveDate.CompareTo(computedEffectiveDate) > 0)
                    {
                        computedEffectiveDate = effectiveDate;
                    }

                    if (effectiveToDate.CompareTo(computedEffectiveToDate) < 0)
                    {
                        computedEffectiveToDate = effectiveToDate;
                    }

                    // TimeSpan.Days counts whole days only, and the +1 makes both end days count.
                    numberServiceDays = computedEffectiveToDate.Subtract(computedEffectiveDate).Days + 1;
                }
            }

            return numberServiceDays;
        }
        #endregion

        #region Update...
        /// <summary>
        /// Inserts one row per entry in key order, and stops at the first failed insert.
        /// </summary>
        private Result CreateLineItemImperviousAreaRecords(long lineItemKey, Bill bill)
        {
            Result result = Result.Success;
            foreach (ImperviousArea imperviousArea in ImperviousAreas.Values)
            {
                DBParameterCollection dbParameterCollection = new DBParameterCollection();
                int pimaryKey = NullDefault.IntDefault;
                StringBuilder sqlText = new StringBuilder();

                // Outside SQL Server, a key is fetched for each row and inserted explicitly; on
                // SQL Server both the column and the parameter are left out.
                if (!bill.BillType.ClonedBillRun.IsSQLServer)
                {
                    result += DatabaseOperations.GetOraclePrimaryKey("LineItemImperviousArea", bill.AccessUser, ref pimaryKey);
                    if (result.IsSuccess)
                    {
                        dbParameterCollection.Add(new DBParameter("@LineItemImperviousAreaKey", pimaryKey, System.Data.DbType.Int32));
                    }
                }
                dbParameterCollection.Add(new DBParameter("@AccountKey", bill.Account.AccountKey, System.Data.DbType.Int32));
                dbParameterCollection.Add(new DBParameter("@AccountServiceKey", AccountServiceKey, System.Data.DbType.Int32));
                dbParameterCollection.Add(new DBParameter("@BillRunKey", bill.BillType.ClonedBillRun.BillRunKey, System.Data.DbType.Int32));
                dbParameterCollection.Add(new DBParameter("@Charge", imperviousArea.ChargeAmount, System.Data.DbType.Decimal));
                // This count is ToDate minus FromDate without the +1, starting from the service
                // effective date, so it can differ from the days used in pricing.
                TimeSpan nDays = (imperviousArea.ToDate).Subtract(imperviousArea.FromDate);
                dbParameterCollection.Add(new DBParameter("@DaysNum", nDays.Days, System.Data.DbType.Int32));
                dbParameterCollection.Add(new DBParameter("@FromDate", imperviousArea.FromDate, System.Data.DbType.DateTime));
                dbParameterCollection.Add(new DBParameter("@ImperviousArea", imperviousArea.ImperviousAreaValue, System.Data.DbType.Int32));
                dbParameterCollection.Add(new DBParameter("@LineItemKey", lineItemKey, System.Data.DbType.Int64));
                // SteppedRate receives the same value as Charge.
                dbParameterCollection.Add(new DBParameter("@SteppedRate", imperviousArea.ChargeAmount, System.Data.DbType.Decimal));
                dbParameterCollection.Add(new DBParameter("@ToDate", imperviousArea.ToDate, System.Data.DbType.DateTime));

                sqlText.Append(" INSERT INTO BILLING.LINEITEMIMPERVIOUSAREA ( ");
                if (!bill.BillType.ClonedBillRun.IsSQLServer)
                {
                    sqlText.Append("LINEITEMIMPERVIOUSAREAKEY,");
                }
                sqlText.Append(" ACCOUNTKEY,ACCOUNTSERVICEKEY,BILLRUNKEY,CHARGE,DAYS,FROMDATE,IMPERVIOUSAREA,LINEITEMKEY,STEPPEDRATE,TODATE ) VALUES ( ");
                if (!bill.BillType.ClonedBillRun.IsSQLServer)
                {
                    sqlText.Append("@LineItemImperviousAreaKey,");
                }
                sqlText.Append("@AccountKey,@AccountServiceKey,@BillRunKey,@Charge,@DaysNum,@FromDate,@ImperviousArea,@LineItemKey,@SteppedRate,@ToDate )");

                result += DatabaseOperations.ExecuteNonSelectQuery(sqlText.ToString(), dbParameterCollection, bill.AccessUser);

                if (!result.IsSuccess)
                {
                    break;
                }
            }
            return result;
        }
        #endregion
        #endregion
    }
}
