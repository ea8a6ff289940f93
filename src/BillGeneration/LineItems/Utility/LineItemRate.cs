/*
 * Builds the parameter set for one line item rate row, naming each parameter as "@" followed by
 * its column name. Dates equal to the business null default become NULL values, and the
 * fixed-charge period counts are typed as 16-bit integers.
 */
namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems.Utility
{
    using System;
    using System.Data;
    using Welririx.Core.Data;

    internal static class LineItemRate
    {
        /// <summary>
        /// calcDetailKey arrives as an int but is sent as an Int64 parameter, the same type as
        /// LINEITEMKEY.
        /// </summary>
        public static DBParameterCollection LoadLineItemRateParameters(int accountKey, int accountServiceKey,
            int oneoffChargeKey, int depositChargeKey, long lineItemKey, int billRunKey, string userName,
            int addressServicekey, int calcDetailKey, DateTime fixedChargeFromDate, DateTime fixedChargeToDate,
            int periodsInYear, int numberChargeDays, int periodDays, int numberPeriods, decimal ratePerPeriod)
        {
            DBParameterCollection tempVar = new DBParameterCollection();
            tempVar.Add(new DBParameter("@ACCOUNTKEY", accountKey, DbType.Int32));
            tempVar.Add(new DBParameter("@ACCOUNTSERVICEKEY", accountServiceKey, DbType.Int32));
            tempVar.Add(new DBParameter("@ONEOFFCHARGEKEY", oneoffChargeKey, DbType.Int32));
            tempVar.Add(new DBParameter("@DEPOSITCHARGEKEY", depositChargeKey, DbType.Int32));
            tempVar.Add(new DBParameter("@BILLRUNKEY", billRunKey, DbType.Int32));
            tempVar.Add(new DBParameter("@ADDBY", userName, DbType.String));
            tempVar.Add(new DBParameter("@ADDRESSSERVICEKEY", addressServicekey, DbType.Int32));
            tempVar.Add(new DBParameter("@LINEITEMKEY", lineItemKey, DbType.Int64));
            tempVar.Add(new DBParameter("@CALCULATIONDETAILKEY", calcDetailKey, DbType.Int64));
            // A date equal to NullDefault.DateTimeDefault means no date and is stored as DBNull;
            // both dates are checked the same way.
            if (fixedChargeFromDate.CompareTo(Core.Business.NullDefault.DateTimeDefault) == 0)
                tempVar.Add(new DBParameter("@FIXEDCHGFROMDATE", DBNull.Value, DbType.DateTime));
            else
                tempVar.Add(new DBParameter("@FIXEDCHGFROMDATE", fixedChargeFromDate, DbType.DateTime));

            if (fixedChargeToDate.CompareTo(Core.Business.NullDefault.DateTimeDefault) == 0)
                tempVar.Add(new DBParameter("@FIXEDCHGTODATE", DBNull.Value, DbType.DateTime));
            else
                tempVar.Add(new DBParameter("@FIXEDCHGTODATE", fixedChargeToDate, DbType.DateTime));

            // The period counts arrive as int but are typed Int16, so their values are expected to
            // fit that range.
            tempVar.Add(new DBParameter("@FIXEDCHGPERIODSINYEAR", periodsInYear, DbType.Int16));
            tempVar.Add(new DBParameter("@FIXEDCHGCHARGEDAYS", numberChargeDays, DbType.Int16));
            tempVar.Add(new DBParameter("@FIXEDCHGPERIODDAYS", periodDays, DbType.Int16));
            tempVar.Add(new DBParameter("@FIXEDCHGNUMBERPERIODS", numberPeriods, DbType.Int16));
            tempVar.Add(new DBParameter("@FIXEDCHGRATEPERPERIOD", ratePerPeriod, DbType.Decimal));
            return tempVar;
        }
    }
}
