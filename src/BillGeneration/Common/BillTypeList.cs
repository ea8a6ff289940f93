/*
 * Caches BillType objects by key, filling the cache from the database on demand. TryGetValue
 * returns a cached type or, on a miss, loads every effective bill type for the run under a lock
 * and looks the key up again. LoadBillTypes picks the billing family and effective date from the
 * run type and runs the query; ProcessBillTypes turns each row into a BillType and stores it.
 * ProcessEachBillType maps columns to properties and loads the type's modules, throwing when that
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using Welririx.Core;
using Welririx.Core.Business;
using System.Threading;
using Welririx.Billing.BillingCommon;
using Welririx.Core.Data;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Common
{

    public class BillTypeList 
    {
        #region Properties

        /// <summary>
        /// Also serves as the lock object for loads in TryGetValue.
        /// </summary>
        private readonly ConcurrentDictionary<int, BillType> _list = new ConcurrentDictionary<int, BillType>();
        public BillingFamily BillingFamily
        {
            get { return _billingFamily; }
            set { _billingFamily = value; }
        }
        public DateTime EffectiveDate
        {
            get { return _effectiveDate; }
            set { _effectiveDate = value; }
        }
        public DateTime ExpireDate
        {
            get { return _expireDate; }
            set { _expireDate = value; }
        }
        public int BillTypeKey { get { return _billTypeKey; } set { _billTypeKey = value; } }


        #endregion Properties

        public BillTypeList()
		{ 
		}

        private BillingFamily _billingFamily = BillingFamily.ForCustomerBills;
        private DateTime _effectiveDate = NullDefault.DateTimeDefault;
        private DateTime _expireDate = NullDefault.DateTimeDefault;
        private int _billTypeKey = NullDefault.IntDefault;

        #region Methods

        /// <summary>
        /// Errors are returned in the result rather than thrown, and billType is null when the key
        /// could not be found or loaded.
        /// </summary>
        public Result TryGetValue(int billTypeKey, IBillRun clonedBillRun, out BillType billType)
        {
            var result = Result.Success;
            // Double-checked lookup: the first check runs without the lock on the concurrent
            // dictionary, and the check inside the lock stops two threads from both loading and
            // adding the same key.
            if (!_list.TryGetValue(billTypeKey, out billType))
            {
                var lockTaken = false;
                try
                {
                    Monitor.Enter(_list, ref lockTaken);
                    if (!_list.TryGetValue(billTypeKey, out billType))
                    {
                        // The load adds every effective type that matches, and replaces any type
                        // that an earlier load already added.
                        result += LoadBillTypes(clonedBillRun);
                        if (result.IsSuccess)
                        {
                            // The empty branch means billType has been set by the lookup; a
                            // no-data result or a key still missing after the load becomes an
                            // error.
                            if (!result.IsNoDataFound && _list.TryGetValue(billTypeKey, out billType))
                            {
                            }
                            else
                            {
                                result += new Result(this, (long)StandardResultCode.ExceptionOccurred, ResultSeverity.Error, string.Format("No BillType found for BillTypeKey={0}.", billTypeKey));
                            }
                        }
                    }
                }
                finally
                {
                    // The lock is released even when the load throws.
                    if (lockTaken) Monitor.Exit(_list);
                }
            }

            return result;
        }

        private Result LoadBillTypes(IBillRun clonedBillRun)
        {
            var result = Result.Success;

            // The bill runs (CDR, Utility, Interim) load the bill types of their family that are in
            // effect at the period end; run types not listed here query with the default family and date.
            var billingFamily = NullDefault.IntDefault;
            var expireDate = NullDefault.DateTimeDefault;
            switch (clonedBillRun.RunType)
            {
                // Print runs load the common family in effect right now.
                case BillRunType.Print:
                    var now = ServerApplication.GetDateNow();
                    billingFamily = (int)BillingFamily.Common;
                    expireDate = now;
                    break;
                case BillRunType.Selection:
                    billingFamily = (int)BillingFamily.ForCustomerBills;
                    expireDate = clonedBillRun.BillingPeriodToDate;
                    break;
                case BillRunType.Generation:
                    billingFamily = (int)BillingFamily.ForCustomerBills;
                    expireDate = clonedBillRun.BillingPeriodToDate;
                    break;
                case BillRunType.CDR:
                case BillRunType.Utility:
                    billingFamily = (int)BillingFamily.RegularAndFinal;
                    expireDate = clonedBillRun.BillingPeriodToDate;
                    break;
                case BillRunType.Interim:
                    billingFamily = (int)BillingFamily.Interim;
                    expireDate = clonedBillRun.BillingPeriodToDate;
                    break;
            }

            var parameters = new DBParameterCollection
                                         {
                                             new DBParameter("@BillingFamily", billingFamily, DbType.Int32),
                                             new DBParameter("@ExpireDate", expireDate, DbType.DateTime)
                                         };

            // A type is effective when EFFDATE is on or before the date and EXPDATE is on or after
            // it or null.
            var qr = " SELECT BILLTYPE, BILLTYPEKEY,DUEDATEFORMULAKEY,DELINQUENTDATEFORMULAKEY,CONDITIONFORMULAKEY,"
                              + "WHERECLAUSE, READINGSTRACKED,DUEDATEDAYS,DELINQUENTDATEDAYS,PAYMENTORDER,DYNAMICBPFLAG,INCLUDESERVICEDATES, " 
                              + " DISCOUNTPENALTYTYPE, DISCOUNTPENALTYDAYS, DISCNTPENDAYFORMULAKEY, DISCOUNTPENALTYLISUKEY, "
                              + " UseWinterAverageUsageOnlyFlag "
                              + " FROM BILLING.BILLTYPE WHERE BILLINGFAMILY=@BillingFamily "
                              + " AND EFFDATE <= @ExpireDate AND ( EXPDATE >= @ExpireDate OR EXPDATE IS NULL ) ";

            // A key above 1 restricts the load to that one type; a key of 1 or less loads the
            // whole family.
            if (clonedBillRun.BillType.BillTypeKey > 1)
            {
                parameters.Add(new DBParameter("@BillTypeKey", clonedBillRun.BillType.BillTypeKey, DbType.Int32));
                const string billTypeClause = " AND BILLTYPEKEY=@BillTypeKey";
                qr += billTypeClause;
            }

            var billTypes = new DataSet();
            result += DatabaseOperations.ExecuteSelectQuery(qr, parameters, clonedBillRun.UserInfo, ref billTypes);

            if (result.IsSuccess)
            {
                result += ProcessBillTypes(clonedBillRun, billTypes);
            }
            return result;
        }

        /// <summary>
        /// A null or empty result set is an error. Rows are stored through the indexer, so a
        /// repeated key replaces the earlier type.
        /// </summary>
        private Result ProcessBillTypes(IBillRun clonedBillRun, DataSet billTypes)
        {
            var result = Result.Success;
            if (null != billTypes && billTypes.Tables[0].Rows.Count > 0)
            {
                try
                {
                    foreach (DataRow billTypeData in billTypes.Tables[0].Rows)
                    {
                        var billType = ProcessEachBillType(clonedBillRun, billTypeData);

                        // A null type ends the loop; types stored from earlier rows stay in the
                        // cache.
                        if (null == billType)
                        {
                            result += new Result(this, (long)StandardResultCode.GeneralError, ResultSeverity.Error, "BillType is NULL in LoadBillTypes()");
                            break;
                        }
                        _list[billType.BillTypeKey] = billType;
                    }
                }
                catch (Exception ex)
                {
                    result += new Result(this, (long)StandardResultCode.ExceptionOccurred, ResultSeverity.Error,
                                   "Error occurred in LoadBillTypes. ", ex);
                }
            }
            else
            {
                result += new Result(this, (long)StandardResultCode.GeneralError, ResultSeverity.Error,
                               "No Effective BillTypes have been found. ");
            }
            return result;
        }

        private static BillType ProcessEachBillType(IBillRun clonedBillRun, DataRow billTypeData)
        {
            var result = Result.Success;

            var billTypeKey = Converter.CastToInt(billTypeData["BILLTYPEKEY"]);

            var newBillType = new BillType(clonedBillRun, billTypeKey)
            {
                BillTypeName = Converter.CastToString(billTypeData["BillType"]),
                ConditionFormulaKey = Converter.CastToInt(billTypeData["CONDITIONFORMULAKEY"]),
                DelinquencyDateDays = Converter.CastToInt(billTypeData["DELINQUENTDATEDAYS"]),
                DelinquencyDateFormulaKey = Converter.CastToInt(billTypeData["DELINQUENTDATEFORMULAKEY"]),
                DueDateDays = Converter.CastToInt(billTypeData["DUEDATEDAYS"]),
                DueDateFormulaKey = Converter.CastToInt(billTypeData["DUEDATEFORMULAKEY"]), 
                PaymentOrder = Converter.CastToInt(billTypeData["PAYMENTORDER"]),
                IsUseWinterAverageUsageOnly = Converter.StringToBoolean(billTypeData["UseWinterAverageUsageOnlyFlag"].ToString())
            };

            // Only an exact "Y" gives true; any other text, including "y", gives false.
            newBillType.IsDynamicBillingPeriod =
                Converter.CastToString(billTypeData["DYNAMICBPFLAG"]).Equals("Y");
            // Enum.Parse accepts a member name or a numeric string and throws on anything else.
            newBillType.TrackReadingsBilledBy = (TrackReadingsBilledBy)Enum.Parse(typeof(TrackReadingsBilledBy),
                                                Converter.CastToString(billTypeData["READINGSTRACKED"])
                                                );

            // The column holds one character whose character code, as a decimal string, is parsed
            // into the enum, e.g. 'A' gives "65" and so value 65.
            if (billTypeData["DISCOUNTPENALTYTYPE"] != DBNull.Value)
            {
                newBillType.DiscountPenaltyType = (DiscountPenaltyType) Enum.Parse(typeof (DiscountPenaltyType),
                                                                     ((int)Convert
                                                                         .ToChar(billTypeData["DISCOUNTPENALTYTYPE"])).
                                                                         ToString());
                // Days, formula key and line item setup key are read only when the type is not
                // None, otherwise they stay 0.
                if (newBillType.DiscountPenaltyType != DiscountPenaltyType.None)
                {

                    newBillType.DiscountPenaltyDays =
                        Converter.CastToInt(billTypeData["DISCOUNTPENALTYDAYS"]);
                    newBillType.DiscountPenaltyDaysFormulaKey =
                        Converter.CastToInt(billTypeData["DISCNTPENDAYFORMULAKEY"]);
                    newBillType.DiscountPenaltyLineItemSetupKey =
                        Converter.CastToInt(billTypeData["DISCOUNTPENALTYLISUKEY"]);
                }
            }
            else
            {
                newBillType.DiscountPenaltyType = DiscountPenaltyType.None;
            }

            
            newBillType.IncludeServiceDates = (IncludeServiceDates)Converter.CastToInt(billTypeData["INCLUDESERVICEDATES"]);
            
            // Modules are loaded per type as it is built; a failure is thrown and caught by
            // ProcessBillTypes.
            result += newBillType.LoadBillTypeModules();
            
            if (result.HasFailed)
                throw new ResultException(result);

            return newBillType;
        }

        #endregion Methods
    }
}
