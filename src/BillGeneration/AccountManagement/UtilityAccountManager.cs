/*
 * Builds and runs the SQL that the utility billing batch uses to pick accounts and gather their
 * activities and meter readings for one bill run. Each query is built as a string from the run's
 * billing period, bill type and paging position, while a DBParameterCollection is filled alongside
 * so the text and its bound values reach DatabaseOperations.ExecuteSelectQuery together. Builder
 * methods append fragments and add parameters to one shared collection, so every parameter the
 * text names must be in the collection before execution, in any order. Unbilled readings for
 * water, sewer and storm meters share one query shape with schema names swapped per asset type,
 * and are then pruned in memory around meter exchanges. Failed selects throw ResultException,
 * except the budget-billing lookup, which returns its Result to the caller.
 */
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Welririx.Billing.BatchProcesses.BillGeneration.AccountManagement
{
    /// <summary>
    /// Account manager for utility bill runs: it overrides the base account manager's query
    /// builders with joins to account services, service options, deposits, meter readings and
    /// parcels.
    /// </summary>
    public class UtilityAccountManager : BaseAccountManager
    {
        /// <summary>
        /// Only forwards commitNumber to the base class; this class keeps no state of its own.
        /// </summary>
        public UtilityAccountManager(int commitNumber)
            : base(commitNumber) { }

        /// <summary>
        ///     This method retrieves accounts which qualify for Account Initialization.
        /// </summary>
        public override DataSet LoadQualifyingAccountsForInitialization(IBillRun billRun, int lastRecordStart)
        {
            // The same collection is handed to GetPagedAccountsQuery inside the string below, so
            // the paging parameters and the ones added after the string is built all go into one
            // set for the single execution.
            var parameters = new DBParameterCollection();
            DBParameter extendedStopDttm;

            // DISTINCT is needed because the joins to LineItemSetup and BillTypeLineItemSetup can
            // yield several rows per account service; only services whose options have a line item
            // set up for this bill type and that started by @ToDate are returned.
            var qualifyingAccountsQuery =
                @"SELECT DISTINCT PagedAccounts.AccountKey "
                + ",AccountService.AccountServiceKey,AccountService.SuspendFromDate, AccountService.SuspendToDate,ServiceOptions.ServiceOptionsKey,AddrService.FIXEDCHGTODATE AS FCIABilledToDate, " +
                    " AccountService.StopDttm as ServiceStopDate " +
                @"FROM " + GetPagedAccountsQuery(billRun, lastRecordStart, parameters).Trim() + @" " +
                @"INNER JOIN BILLING.ACCOUNTSERVICE AccountService "
                + "ON AccountService.AccountKey = PagedAccounts.AccountKey "
                + @"INNER JOIN BILLING.SERVICEOPTIONS ServiceOptions "
                + "ON ServiceOptions.ServiceOptionsKey = AccountService.ServiceOptionsKey "
                + @"INNER JOIN BILLING.ADDRESSSERVICE AddrService "
                + "ON AccountService.AddressServiceKey = AddrService.AddressServiceKey "
                + @"AND AccountService.StartDTTM <=@ToDate "
                + @"INNER JOIN Billing.LineItemSetup LISU "
                + "ON LISU.ServiceOptionsKey = ServiceOptions.ServiceOptionsKey "
                + @"INNER JOIN Billing.BillTypeLineItemSetup BTLISU "
                + "ON BTLISU.LineItemSetupKey = LISU.LineItemSetupKey "
                + " WHERE "
                + " ( "
                + HelperMethods.GetNullFunc(
                billRun.UserInfo.GetProvider().
                PlatformVendor, "AccountService.StopDTTM", billRun.BillingPeriodFromDate, "@BillingFrom",
                out extendedStopDttm)
                + " >= @FromDate "
                + "  " + " )  "
                + " AND BTLISU.BillTypeKey = @BillTypeKey";

            // The parameters are added after the string is built; the out parameter from
            // GetNullFunc has to be added too, since the rendered stop-date expression was built
            // with it.
            AddParameter(parameters, new DBParameter("@FromDate", billRun.BillingPeriodFromDate, DbType.DateTime));
            AddParameter(parameters, extendedStopDttm);
            AddParameter(parameters, new DBParameter("@ToDate", billRun.BillingPeriodToDate, DbType.DateTime));
            AddParameter(parameters,
                         new DBParameter("@BillTypeKey", billRun.BillType.BillTypeKey, DbType.Int32));
            var result = new DataSet();
            // Execute quyery to get Qualifying Accounts for Initialization
            var queryResult = DatabaseOperations.ExecuteSelectQuery(qualifyingAccountsQuery,
                                                                      parameters, billRun.UserInfo, ref result);

            // A failed select is raised as ResultException rather than returned, so callers get
            // either a filled DataSet or an exception.
            if (queryResult.HasFailed)
            {
                throw new ResultException(queryResult);
            }
            return result;
        }

        /// <summary>
        ///     Returns the Account Activities Query
        /// </summary>
        public override string GetAccountActivitiesQuery(IBillRun clonedBillRun, int lastRecordStart,
                                                         DBParameterCollection parameters)
        {
            // C# evaluates the three builders left to right, so the select clause adds its
            // parameters first, then the from clause (paging), then the where clause; each only
            // appends to the shared collection.
            return "SELECT " + GetUtilityAccountActivitiesSelectClause(clonedBillRun, parameters)
                   + " FROM " + GetUtilityAccountActivitiesFromClause(clonedBillRun, lastRecordStart, parameters)
                   + " WHERE " + GetUtilityAccountActivitiesWhereClause(clonedBillRun, parameters);
        }

        /// <summary>
        ///     Gets WHERE clause for derived table (inner query with only Account Table)
        /// </summary>
        /// <returns> WHERE clause </returns>
        protected override string GetDerivedTableWhereClause(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            // The result has the shape "<bill-run clause> AND ( ( <status or preselect condition>
            // <shared clause> ) [OR (final status AND final-bill flag)] )", with the outer
            // parenthesis closed at the end.
            string billRunWhereClause;
            var activeOrPreSelectCondition = string.Empty;
            // Preselected accounts
            if (clonedBillRun.IsPreselected)
            {
                // A preselected run qualifies accounts only by their PreSelectedForBillRun flag
                // matching "Y", not by status.
                AddParameter(parameters, new DBParameter("@PreSelected", "Y", DbType.String));
                activeOrPreSelectCondition += Dialect.RenderUpperExpression("Account.PreSelectedForBillRun",
                                                                             "@PreSelected");
            }
            else
            {
                // Without preselection the qualifying condition is the account status "A",
                // compared through the dialect's upper-case rendering.
                AddParameter(parameters, new DBParameter("@ActiveStatus", "A", DbType.String));
                activeOrPreSelectCondition =
                    Dialect.RenderUpperExpression("Account.AccountStatus", "@ActiveStatus");
            }
            // The shared clause is appended directly after the status condition with only a space,
            // so its text has to continue that condition inside the same parenthesis.
            billRunWhereClause = GetBillRunQualifyingAccountWhereClause(clonedBillRun)
                                + " AND (  ( " + activeOrPreSelectCondition
                                + " "
                                + GetSharedBillRunQualifyingAccountWhereClause(clonedBillRun, parameters) + " ) ";
            //The Account initialization condition must not be validated with final accounts
            if (!clonedBillRun.IsPreselected)
            {
                // For a normal run, an account with status "F" whose FinalBillFlag is "N" also
                // qualifies, as an alternative to the active-status condition.
                AddParameter(parameters,
                             new DBParameter("@FinalStatus", "F", DbType.String));
                AddParameter(parameters,
                             new DBParameter("@FinalBill", "N", DbType.String));
                billRunWhereClause += " OR ("
                                        + Dialect.RenderUpperExpression("Account.AccountStatus",
                                                                        "@FinalStatus") + " AND "
                                        + Dialect.RenderUpperExpression("Account.FinalBillFlag", "@FinalBill")
                                        + ") ";
            }
            // Closes the parenthesis opened after the first AND, so the OR branch above stays
            // grouped with the status condition and does not bypass the bill-run clause.
            billRunWhereClause += " ) ";

            return billRunWhereClause;
        }

        /// <summary>
        ///     This will give the Account Activities select clause
        /// </summary>
        private string GetUtilityAccountActivitiesSelectClause(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            // Filled by GetNullFunc for the deposit amount expression and added after the select
            // text is built.
            DBParameter depositChargeAmountParameter;
            // Extends the base select list with utility columns; "0 AS DEPOSITCHARGEQUANTITY" and
            // "1 as AppFeeKey" are constant columns, and the deposit amount is passed 0 as its
            // fallback value. The LatestServiceDate subquery refers to @FromDate and @ToDate,
            // which the where-clause builder adds to the same collection.
            var selectClause = GetAccountActivitiesSelectClause(clonedBillRun, parameters)
                                + ", AccountActivity.DepositChargeKey, AccountActivity.AccountServiceKey " +
                               ", ServiceOptions.AssetType, 0 AS DEPOSITCHARGEQUANTITY, "
                                + HelperMethods.GetNullFunc(clonedBillRun.GetProvider().
                                        PlatformVendor,
                                        "DepositCharge.AMOUNT", 0d, "@DepositChargeAmount",
                                        out depositChargeAmountParameter) + " AS DEPOSITCHARGEAMOUNT "
                                + ", DepositCharge.FULLYPAIDSTAT AS DEPOSITCHARGEISPAID "
                                + ", " + GetLastBilledReadDateQuery(clonedBillRun, parameters) + @" "
                                + ",(SELECT MAX(StopDTTM) FROM BILLING.ACCOUNTSERVICE Service WHERE Service.AccountKey=PagedAccounts.AccountKey and STOPDTTM >= @FromDate and STOPDTTM <= @ToDate) AS LatestServiceDate" +
                                ",Service.AddressServiceKey,PagedAccounts.AccountFCIAFrequency,Service.STARTDTTM AS ServiceStartDate,Service.STOPDTTM AS ServiceStopDate " +
                                ",ServiceOptions.FIXEDCHGINADVANCEFLAG AS IsFCIAServiceOption,ServiceOptions.FREQUENCY AS ServiceFCIAFrequency " +
                                ",ServiceOptions.PRORATESERVICESTARTFLAG AS IsAnnualAmountProratedOnStart,ServiceOptions.PRORATESERVICESTOPFLAG AS IsAnnualAmountProratedOnStop " +
                                ",AddrService.FIXEDCHGFROMDATE AS FCIABilledFromDate,AddrService.FIXEDCHGTODATE AS FCIABilledToDate " +
                                ",ServiceOptions.ImperviousAreaOnlyFlag, ServiceOptions.DoNotProrateMoveInFlag " +
                                ",Service.CONSUMPTIONPERCENTAGE, ServiceOptions.TradeWasteFlag, 1 as AppFeeKey " +
                                ",Service.SuspendFromDate,Service.SuspendToDate " +
                                ", ServiceOptions.OwnerFlag, ServiceOptions.TenantFlag, PagedAccounts.Occupant " +
                                ", ServiceOptions.WinterAvgFlag, Service.WinterAvg, Service.AACMonthlyAverage, Service.SuspendFromDate, Service.SuspendToDate " +
                                ", Service.ImperviousPercentage ";
            // Must run after the select text is built, because the out parameter is only set by
            // the GetNullFunc call inside it.
            AddParameter(parameters, depositChargeAmountParameter);
            return selectClause;
        }

        /// <summary>
        ///     Gets Query for LastBilledReadingDate
        /// </summary>
        /// <returns> Query for LastBilledReadingDate </returns>
        private string GetLastBilledReadDateQuery(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            // For a cancel-rebill, the latest billed reading is capped at the bill-generation
            // context date, so readings taken after that date are not counted as already billed.
            if (clonedBillRun.IsCancelReBill)
            {
                AddParameter(parameters,
                             new DBParameter("@ReadDate", clonedBillRun.GetBillGenerationsContextDate(),
                                             DbType.DateTime));
            }

            // Correlated subquery that returns the latest read date among readings already tracked
            // as billed for the paged account; it is embedded in a select list and ends with its
            // own alias.
            var lastBilledReadingDateQuery = " (SELECT MAX(WMeterReading.Readdttm) FROM BILLING.WATERTRACKEDREADING WTR " +
                                             " INNER JOIN ASSETMANAGEMENT_WATER.METERREADING WMeterReading ON WMeterReading.ReadingKey=WTR.ReadingKey " +
                                             " WHERE WTR.ACCOUNTKEY=PagedAccounts.AccountKey ";

            if (clonedBillRun.IsCancelReBill)
            {
                lastBilledReadingDateQuery += " AND WMeterReading.Readdttm <= @ReadDate";
            }

            // Only bill type keys above 1 whose bill type tracks readings by bill type restrict
            // the tracked readings to this bill type; otherwise readings tracked under any bill
            // type count.
            if (clonedBillRun.BillType.BillTypeKey > 1
                && BillGenerationContext.GetBillType(clonedBillRun.BillType.BillTypeKey, clonedBillRun).
                       TrackReadingsBilledBy == TrackReadingsBilledBy.BillType)
            {
                AddParameter(parameters,
                             new DBParameter("@BillTypeKey", clonedBillRun.BillType.BillTypeKey, DbType.Int32));
                lastBilledReadingDateQuery += " AND WTR.BILLTYPEKEY=@BillTypeKey";
            }
            // Closes the subquery opened above and gives it the LastBilledReadingDate alias, which
            // the unbilled-reading filter later reads by name.
            lastBilledReadingDateQuery += "  ) AS LastBilledReadingDate ";

            return lastBilledReadingDateQuery;
        }

        /// <summary>
        ///     This will give the Account Activities from clause
        /// </summary>
        private string GetUtilityAccountActivitiesFromClause(IBillRun clonedBillRun, int lastRecordStart,
                                                             DBParameterCollection parameters)
        {
            // The paged accounts come first, then the base activity joins, and each utility table
            // is LEFT JOINed so activities without a deposit charge or account service still
            // appear, with NULLs in those columns.
            return GetPagedAccountsQuery(clonedBillRun, lastRecordStart, parameters)
                   + GetAccountActivitiesFromClause(clonedBillRun, parameters)
                   + " LEFT JOIN BILLING.DEPOSITCHARGE DepositCharge"
                   + " ON AccountActivity.DEPOSITCHARGEKEY = DepositCharge.DEPOSITCHARGEKEY "
                   + " LEFT JOIN BILLING.ACCOUNTSERVICE Service" + " ON AccountActivity.AccountServiceKey = Service.AccountServiceKey "
                   + " LEFT JOIN BILLING.SERVICEOPTIONS ServiceOptions" + " ON ServiceOptions.ServiceOptionsKey = Service.ServiceOptionsKey "
                   + " LEFT JOIN BILLING.SERVICEDEFINITION ServiceDefinition ON ServiceDefinition.ServiceDefinitionKey=ServiceOptions.ServiceDefinitionKey "
                   + " LEFT JOIN BILLING.ADDRESSSERVICE AddrService" + " ON Service.AddressServiceKey = AddrService.AddressServiceKey ";
        }

        /// <summary>
        ///     This will give the Account Activities where clause
        /// </summary>
        private string GetUtilityAccountActivitiesWhereClause(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            // The base where clause and the one-off charge clause are appended straight after this
            // condition, so each has to begin with its own connector.
            AddParameter(parameters,
                    new DBParameter("@BillingFamily", 4, DbType.Int32));
            var whereClause =
                          @" BillTypeLineItemSetup.BillTypeKey > 1 AND BillType.BillingFamily=@BillingFamily"
                          + GetAccountActivitiesWhereClause(clonedBillRun, parameters)
                          + GetOneoffChargeWhereClause(clonedBillRun, parameters);

            // Both out parameters are set inside the concatenation below and added afterwards; the
            // stop date is passed the period start as fallback and the start date the period end.
            DBParameter extendedStopDttm, extendedStartDttm;
            // Keeps an activity when its service is still running on or after @FromDate or the
            // paged account has status "F", and the service started on or before @ToDate.
            whereClause += " AND   ( "
                            + HelperMethods.GetNullFunc(
                            clonedBillRun.UserInfo.GetProvider().
                            PlatformVendor, "Service.StopDTTM", clonedBillRun.BillingPeriodFromDate,
                            "@BillingFrom", out extendedStopDttm)
                            + " >= @FromDate " + " OR "
                            + Dialect.RenderUpperExpression("PagedAccounts.AccountStatus", "@FinalStatus") + " ) " + " AND "
                            + HelperMethods.GetNullFunc(
                                    clonedBillRun.UserInfo.GetProvider().
                            PlatformVendor, "Service.StartDTTM", clonedBillRun.BillingPeriodToDate, "@BillingTo",
                            out extendedStartDttm) + " <=@ToDate ";

            AddParameter(parameters, new DBParameter("@FromDate", clonedBillRun.BillingPeriodFromDate, DbType.DateTime));
            AddParameter(parameters, extendedStopDttm);
            AddParameter(parameters, new DBParameter("@ToDate", clonedBillRun.BillingPeriodToDate, DbType.DateTime));
            AddParameter(parameters, extendedStartDttm);
            // @FinalStatus is referenced in the text above, so it is added here even though
            // GetDerivedTableWhereClause can also add it for a normal run.
            AddParameter(parameters, new DBParameter("@FinalStatus", "F", DbType.String));

            return whereClause;
        }

        # region water and sewer assets. 
        /// <summary>
        /// Returns unbilled meter readings for one asset type as "SELECT &lt;columns&gt; FROM (
        /// &lt;inner select&gt; &lt;joins&gt; &lt;clauses&gt; ) Main WHERE &lt;filter&gt;", then
        /// drops or merges rows at exchanged meter positions through ProcessMeterExchanges.
        /// </summary>
        public override DataSet GetUnbilledMeterReadingQuery(ServiceDefinitionAssetType assetType, IBillRun billRun, int lastRecordStart)
        {
            var data = new DataSet();
            var readings = new StringBuilder();
            var joins = new StringBuilder();
            var clauses = new StringBuilder();
            var query = new StringBuilder();

            // This method builds its own collection; the paging query, the last-billed subquery
            // and the null-function helpers add their parameters into it.
            var queryParameters = new DBParameterCollection();
            queryParameters.Add(new DBParameter("@FromDate", billRun.BillingPeriodFromDate, DbType.DateTime));
            queryParameters.Add(new DBParameter("@ToDate", billRun.BillingPeriodToDate, DbType.DateTime));
            queryParameters.Add(new DBParameter("@AssetType", (int)assetType, DbType.Int32));
            queryParameters.Add(new DBParameter("@FinalStatus", "F", DbType.String));

            // Water names are the default; SwitchAssets replaces all four for sewer and storm
            // meters, and any other asset type keeps the water names.
            var assetTypeString = "ASSETMANAGEMENT_WATER";
            var trackedTable = "WATERTRACKEDREADING";
            var trackedTableKey = "WATERTRACKEDREADINGKEY";
            var compTable = "COMPWMTR";

            if (assetType != ServiceDefinitionAssetType.WaterMeter)
            {
                SwitchAssets(assetType, ref assetTypeString, ref trackedTable, ref trackedTableKey, ref compTable);
            }

            var unbilledReadingsQuery = new StringBuilder();
            // Outer select list over the derived table Main; every column named here has to be
            // produced by the inner select, or the query fails.
            unbilledReadingsQuery.Append(" SELECT ACCOUNTKEY, ASSETTYPE, ACCOUNTSERVICEKEY, SERVICEPOSITIONKEY, ");
            unbilledReadingsQuery.Append(" SUBTRACTIVE, USEDAYSRDS, COMPKEY, METERSZ, INSTDT, REMDT, READINGKEY, READDTTM, BLUSAGECUBICFT, TRACKREADINGKEY, ");
            unbilledReadingsQuery.Append(" ADDRKEY, POSITION, READING, BLUSAGE, CYCLE, CONSUMPTIONPERCENTAGE, MOVEINREADINGKEY, MOVEOUTREADINGKEY, READYFLAG ");

            var from = " FROM ( ";

            // Service positions (of service type asset type) and meter readings.
            readings.Append(" SELECT Service.ACCOUNTKEY, Service.AccountServiceKey, ServicePosition.AccountSERVICEPOSITIONKEY AS SERVICEPOSITIONKEY, ");
            readings.Append(" ServicePosition.ADDRKEY, ServicePosition.POSITION, ServicePosition.SubtractiveFlag AS SUBTRACTIVE, ServicePosition.USEDAYSRDS, ");
            readings.Append(" LocationHistory.REMDT, LocationHistory.INSTDT,Comp.COMPKEY, Comp.CompType AS ASSETTYPE, ");
            // Water meter size sits in METERSZ, while the other meter tables use METERSIZE,
            // aliased here to the same name so the outer list can read it.
            if (assetType == ServiceDefinitionAssetType.WaterMeter)
                readings.Append(" COMPMTR.METERSZ METERSZ, ");
            else
                readings.Append(" COMPMTR.METERSIZE METERSZ, ");
            readings.Append(" MeterReading.READDTTM, MeterReading.READING, MeterReading.BLUSAGE, MeterReading.READINGKEY, MeterReading.Cycle, MeterReading.BLUSAGECUBICFT, ");
            // A final account ("F") treats every reading as ready, which lets its last readings be
            // billed even when they are not flagged ready.
            readings.Append(" CASE WHEN PagedAccounts.AccountStatus='F' OR MeterReading.ReadyFlag='Y' THEN 'Y' ELSE 'N' END as ReadyFlag, ");
            readings.Append(" TrackedReading." + trackedTableKey + " TrackReadingKey, ServicePosition.CONSUMPTIONPERCENTAGE");
            readings.Append(" ,ServicePosition.MoveInReadingKey,ServicePosition.MoveOutReadingKey ");

            // High and low register fields for water meters.
            if (assetType == ServiceDefinitionAssetType.WaterMeter)
            {
                // The water-only columns are appended both to the outer list and to the inner
                // select; the two lists must stay in step, since the outer one reads them by name
                // from Main.
                unbilledReadingsQuery.Append(",HIGHBLUSAGE,HIGHBLUSAGEINCUBICFEET,HIGHREADING,HIGHUSAGE,HIGHREGMULTIPLIER,LOWREGMULTIPLIER,CONFIGURATION,METERREGISTERUSE,ESTMFLAG ");
                readings.Append(" ,MeterReading.HIGHBLUSAGE,MeterReading.HIGHBLUSAGEINCUBICFEET,MeterReading.HIGHREADING,MeterReading.HIGHUSAGE,WaterMeterType.HIGHREGMULTIPLIER,WaterMeterType.LOWREGMULTIPLIER,WaterMeterType.CONFIGURATION,ServicePosition.METERREGISTERUSE,MeterReading.EstmFlag ");
                // LastBilledReadingDate and StartDtTm are added to the inner select only for
                // water, because only the water filter at the end of the query refers to them.
                readings.Append("," + GetLastBilledReadDateQuery(billRun, queryParameters));
                readings.Append(", Service.StartDtTm");
            }

            joins.Append(" FROM " + GetPagedAccountsQuery(billRun, lastRecordStart, queryParameters));
            joins.Append(" INNER JOIN BILLING.ACCOUNTSERVICE Service ON Service.AccountKey=PagedAccounts.AccountKey ");
            joins.Append(" INNER JOIN BILLING.SERVICEOPTIONS ServiceOptions ON Service.ServiceOptionsKey = ServiceOptions.ServiceOptionsKey ");
            joins.Append(" AND ServiceOptions.AssetType=@AssetType");
            joins.Append(" INNER JOIN BILLING.ACCOUNTSERVICEPOSITION ServicePosition ON Service.AccountServiceKey = ServicePosition.AccountServiceKey ");
            // Move-in and move-out readings are joined only when the position's key is above 1;
            // later conditions use them to bound the readings to the occupancy window.
            joins.Append(" LEFT JOIN " + assetTypeString + ".METERREADING MoveInReading on  (ServicePosition.MoveInReadingKey > 1 AND ServicePosition.MoveInReadingKey=MoveInReading.ReadingKey) ");
            joins.Append(" LEFT JOIN " + assetTypeString + ".METERREADING MoveOutReading on (ServicePosition.MoveOutReadingKey > 1 AND ServicePosition.MoveOutReadingKey=MoveOutReading.ReadingKey) ");
            // Location history links a component to the service position's address and position;
            // the next two conditions keep only installations that overlap the billing period.
            joins.Append(" INNER JOIN ASSETMANAGEMENT.ASSLOC LocationHistory ON LocationHistory.ADDRKEY = ServicePosition.ADDRKEY ");
            joins.Append(" AND LocationHistory.POSITION = ServicePosition.POSITION ");

            DBParameter extendedStartDttm;
            joins.Append(" AND " + HelperMethods.GetNullFunc(
                    billRun.UserInfo.GetProvider().
                           PlatformVendor, "LocationHistory.INSTDT", billRun.BillingPeriodToDate, "@BillingTo",
                   out extendedStartDttm)
                + "<= @ToDate ");
            // Each out parameter is added right after its GetNullFunc call, because the next call
            // reuses the same kind of parameter under another name.
            AddParameter(queryParameters, extendedStartDttm);

            DBParameter extendedStopDttm;
            joins.Append(" AND " +
                        HelperMethods.GetNullFunc(
                                billRun.UserInfo.GetProvider().
                               PlatformVendor, "LocationHistory.REMDT", billRun.BillingPeriodFromDate,
                        "@BillingFrom", out extendedStopDttm)
                        + " >= @FromDate ");
            AddParameter(queryParameters, extendedStopDttm);

            // The component must be of the requested asset type and have a row in that asset
            // schema's meter table.
            joins.Append(" INNER JOIN ASSETMANAGEMENT.COMP Comp ON Comp.COMPKEY = LocationHistory.COMPKEY AND Comp.CompType=@AssetType");
            joins.Append(" INNER JOIN " + assetTypeString + "." + compTable + " COMPMTR ON COMPMTR.CompKey=Comp.CompKey ");

            if (assetType == ServiceDefinitionAssetType.WaterMeter)
                joins.Append(" INNER JOIN ASSETMANAGEMENT_WATER.WaterMeterType WaterMeterType on WaterMeterType.code=COMPMTR.unittype ");

            // LEFT OUTER JOIN, but the WHERE conditions below test MeterReading.READDTTM, so a
            // position with no reading gives a NULL comparison and drops out of the result.
            joins.Append(" LEFT OUTER JOIN " + assetTypeString + ".METERREADING MeterReading ON MeterReading.COMPKEY=Comp.COMPKEY ");
            joins.Append(" AND MeterReading.ReadDtTm >= Service.StartDtTm ");
            // TrackedReading matches a reading already billed for this account and position; a
            // match leaves TrackReadingKey non-null and the final filter removes the row.
            joins.Append(" LEFT OUTER JOIN BILLING." + trackedTable + " TrackedReading ON TrackedReading.READINGKEY=MeterReading.READINGKEY AND TrackedReading.ACCOUNTKEY=Service.ACCOUNTKEY ");
            joins.Append(" AND TrackedReading.ACCTSERVICEPOSITIONKEY = ServicePosition.ACCOUNTSERVICEPOSITIONKEY ");

            // As in the last-billed subquery, only bill type keys above 1 that track readings by
            // bill type limit tracked readings to this bill type.
            if (billRun.BillType.BillTypeKey > 1
                && billRun.BillType.ReadingsTracked == TrackReadingsBilledBy.BillType)
            {
                AddParameter(queryParameters, new DBParameter("@BillTypeKey", billRun.BillType.BillTypeKey, DbType.Int32));
                joins.Append(" AND BillTypeKey = @BillTypeKey");
            }

            // Opens a parenthesis that stays open until the clauses builder adds " ) ", so the
            // service-active test and the final-status alternative form one group.
            joins.Append(" WHERE  ( "
                        + HelperMethods.GetNullFunc(
                                   billRun.UserInfo.GetProvider().
                                          PlatformVendor, "Service.STOPDTTM",
                               billRun.BillingPeriodFromDate, "@BillingFrom", out extendedStopDttm)
                        + " >= @FromDate ");
            joins.Append(" OR " +
                         Dialect.RenderUpperExpression("PagedAccounts.AccountStatus",
                                                        "@FinalStatus"));

            clauses.Append(" ) ");
            clauses.Append(" AND Service.STARTDTTM<=@ToDate");

            // Water readings flagged as no-read are excluded, both here and inside the
            // latest-reading subquery.
            if (assetType == ServiceDefinitionAssetType.WaterMeter)
            {
                clauses.Append(" AND " + Dialect.RenderUpperExpression("MeterReading.NOREADFLAG", "'N'"));
            }

            DBParameter extendedReadDttm;
            // Caps each reading at the latest reading of the same component that is ready, belongs
            // to a final account, or comes from a removed component; 1900-01-01 is passed as the
            // fallback value through @DefaultDate.
            clauses.Append(" AND MeterReading.READDTTM<=( ");
            clauses.Append(" SELECT " + HelperMethods.GetNullFunc(billRun.GetProvider().PlatformVendor,
                                  "MAX(READDTTM)", new DateTime(1900, 01, 01), "@DefaultDate",
                                  out extendedReadDttm));
            AddParameter(queryParameters, extendedReadDttm);
            clauses.Append(" FROM " + assetTypeString + ".METERREADING MeterReading1 WHERE MeterReading1.COMPKEY=Comp.CompKey ");

            if (assetType == ServiceDefinitionAssetType.WaterMeter)
            {
                clauses.Append(" AND " + Dialect.RenderUpperExpression("MeterReading1.NOREADFLAG", "'N'"));
            }

            clauses.Append(" AND ( " + Dialect.RenderUpperExpression("MeterReading1.READYFLAG", "'Y'")
                + " OR "
                + billRun.GetProvider().Dialect.RenderUpperExpression("PagedAccounts.AccountStatus", "'F'")
                + " OR LocationHistory.REMDT is not null  ) )");

            // When a move-in or move-out reading exists, only readings on or after the move-in and
            // on or before the move-out are kept.
            clauses.Append(" AND ( MoveInReading.ReadingKey is null OR MeterReading.ReadDTTM >= MoveInReading.ReadDTTM ) ");
            clauses.Append(" AND ( MoveOutReading.ReadingKey is null OR MeterReading.ReadDTTM <=  MoveOutReading.ReadDTTM ) ");

            var limitq = " ) Main ";
            // Keeps only rows with no tracked-reading match, i.e. readings not yet billed for this
            // account and position.
            var filterTrackedReadings = " WHERE Main.TrackReadingKey IS NULL ";

            if (billRun.IsCancelReBill)
            {
                // On a cancel-rebill, readings are limited to those taken on or before the
                // reversed bill's post time.
                queryParameters.Add(new DBParameter("@ReversedBillPostDateTime", billRun.ReversedBillPostedDateTime, DbType.DateTime));
                filterTrackedReadings += " AND READDTTM <= @ReversedBillPostDateTime ";
            }
            else
            {
                if (assetType == ServiceDefinitionAssetType.WaterMeter)
                {
                    // For water the reading must be later than the greater of
                    // LastBilledReadingDate and the service start. With no billed reading,
                    // LastBilledReadingDate is NULL, the CASE comparison is not true, and
                    // StartDtTm is used.
                    filterTrackedReadings += " AND READDTTM > CASE WHEN LastBilledReadingDate > StartDtTm THEN "
                                              + " LastBilledReadingDate ELSE StartDtTm END";
                }
            }

            // Concatenation order matters: outer list, " FROM ( ", inner select, joins ending in
            // the open WHERE group, the clauses that close it, the " ) Main " alias and the final
            // filter.
            query.Append(string.Concat(unbilledReadingsQuery, from, readings, joins, clauses, limitq, filterTrackedReadings));

            var result = DatabaseOperations.ExecuteSelectQuery(query.ToString(),
                                                                   queryParameters, billRun.UserInfo, ref data);

            if (result.HasFailed)
            {
                throw new ResultException(result);
            }

            // The raw rows are pruned in memory before returning; the same DataSet is returned.
            return ProcessMeterExchanges(billRun, data);
        }

        /// <summary>
        /// Handles positions where a meter was removed: rows are sorted newest read first, grouped
        /// by service position, and only groups with at least one non-null REMDT are processed.
        /// Rows are deleted in place, and AcceptChanges at the end removes them from the table.
        /// </summary>
        private static DataSet ProcessMeterExchanges(IBillRun billRun, DataSet unbilledReadings)
        {
            // Without a REMDT column no exchange can be seen, so the data is returned unchanged.
            if (!unbilledReadings.Tables[0].Columns.Contains("REMDT"))
            {
                return unbilledReadings;
            }

            var exchangedServicePositions =
                            from reading
            in unbilledReadings.Tables[0].Rows.Cast<DataRow>().OrderByDescending(r => Convert.ToDateTime(r["READDTTM"]))
                            group reading by Converter.CastToInt(reading["SERVICEPOSITIONKEY"])
                                into exchangedPosition
                            where exchangedPosition.Any(r => r["REMDT"] != DBNull.Value)
                            select exchangedPosition;

            // Count() runs the query once just to test for any exchanged position; the foreach
            // then runs it again.
            if (exchangedServicePositions.Count() == 0)
            {
                return unbilledReadings;
            }

            // The three filters run in this order per position: duplicates are merged first, so
            // the later filters see one row per reading and skip the rows already deleted.
            foreach (var exchangedServicePosition in exchangedServicePositions)
            {
                FilterDuplicateReadings(exchangedServicePosition);
                FilterNonApplicableReadings(exchangedServicePosition);
                FilterReadingsForOtherAccounts(billRun, exchangedServicePosition);
            }

            // Deleted rows are removed for good and the remaining rows become Unchanged, so
            // callers see only the surviving readings.
            unbilledReadings.Tables[0].AcceptChanges();

            return unbilledReadings;
        }

        /// <summary>
        /// The same READINGKEY can appear more than once in a position, once per location-history
        /// row; these copies are merged into the first row. Example: copies with INSTDT day 1/REMDT
        /// day 60 and INSTDT day 60/REMDT NULL become one row with INSTDT day 1 and REMDT NULL.
        /// </summary>
        private static void FilterDuplicateReadings(IGrouping<int, DataRow> exchangedServicePosition)
        {
            var duplicatedReadings = from reading in exchangedServicePosition
                                     group reading by reading["READINGKEY"].ToString() into readingGroup
                                     where readingGroup.Count() > 1
                                     select readingGroup;

            foreach (var readings in duplicatedReadings)
            {
                var firstReading = readings.FirstOrDefault();
                var installedReadings = readings.Where(r => r["INSTDT"] != DBNull.Value).ToList();
                // The merged install date is the earliest non-null INSTDT, or NULL when every copy
                // lacks one.
                firstReading["INSTDT"] = installedReadings.Any()
                    ? (object)installedReadings.Min(r => Convert.ToDateTime(r["INSTDT"]))
                    : DBNull.Value;
                // If any copy is still installed (REMDT NULL), the merged row counts as not
                // removed; otherwise it takes the latest removal date.
                if (readings.Any(r => r["REMDT"] == DBNull.Value))
                {
                    firstReading["REMDT"] = DBNull.Value;
                }
                else
                {
                    firstReading["REMDT"] = readings.Max(r => Convert.ToDateTime(r["REMDT"]));
                }

                // The list is built before deleting, so the copies are not deleted while the
                // grouping is being read.
                readings.Where(r => r != firstReading).ToList().ForEach(r => r.Delete());
            }
        }

        /// <summary>
        /// Because each group keeps the newest-first order, the first ready row is the latest ready
        /// reading, and every later reading is deleted. Example: readings on day 10 (not ready),
        /// day 5 (ready) and day 1 (ready) leave days 5 and 1. With no ready reading the cutoff is
        /// DateTime.MinValue and every remaining row is deleted.
        /// </summary>
        private static void FilterNonApplicableReadings(IGrouping<int, DataRow> exchangedServicePosition)
        {
            var exchangedServicePositions = exchangedServicePosition.Where(x => x.RowState != DataRowState.Deleted);
            var readyReading = exchangedServicePositions.
                Where(reading => reading["READYFLAG"].ToString() == "Y").FirstOrDefault();
            var maxReadingDttm = readyReading != null ? Convert.ToDateTime(readyReading["READDTTM"]) : DateTime.MinValue;
            exchangedServicePositions.Where(reading => Convert.ToDateTime(reading["READDTTM"]) > maxReadingDttm).
                ToList().ForEach(reading => reading.Delete());
        }

        /// <summary>
        /// Only readings taken after their component's removal date are checked, with one scalar
        /// query per such reading; a reading is deleted when
        /// BillingQueryService.IsReadingForDifferentLocation returns true for its address,
        /// component, removal date and read date.
        /// </summary>
        private static void FilterReadingsForOtherAccounts(IBillRun billRun, IGrouping<int, DataRow> exchangedServicePosition)
        {
            var exchangedServicePositions = exchangedServicePosition.Where(x => x.RowState != DataRowState.Deleted);
            var meterExchangedReadings = exchangedServicePositions.Where(
                    reading =>
                    reading["REMDT"] != DBNull.Value &&
                    Convert.ToDateTime(reading["REMDT"]) < Convert.ToDateTime(reading["READDTTM"]));

            foreach (var reading in meterExchangedReadings)
            {
                var parameters = new DBParameterCollection
                                {
                                    new DBParameter("@ADDRKEY", reading["ADDRKEY"], DbType.Int32),
                                    new DBParameter("@COMPKEY", reading["COMPKEY"], DbType.Int32),
                                    new DBParameter("@REMDT", reading["REMDT"], DbType.DateTime),
                                    new DBParameter("@READDTTM", reading["READDTTM"], DbType.DateTime)
                                };

                // The query service is resolved for the user's provider, but the scalar is
                // executed on the user's default provider.
                var queryService = QueryService.ResolveFor<BillingQueryService>(billRun.UserInfo.GetProvider());

                if (billRun.UserInfo.UsersDefaultProvider.ExecuteScalarAsBool
                   (queryService.IsReadingForDifferentLocation, parameters))
                {
                    reading.Delete();
                }
            }
        }
        # endregion
        /// <summary>
        /// Sets the schema, tracked-reading table, its key column and component meter table for
        /// sewer and storm meters; for any other asset type all four ref arguments keep the values
        /// the caller passed in.
        /// </summary>
        public void SwitchAssets(ServiceDefinitionAssetType assetType, ref string assetTypeString, ref string trackedTable, ref string trackedTableKey, ref string compTable)
        {
            switch (assetType)
            {
                case ServiceDefinitionAssetType.SewerMeter:
                    assetTypeString = "ASSETMANAGEMENT_SEWER";
                    trackedTable = "SEWERTRACKEDREADING";
                    trackedTableKey = "SEWERTRACKEDREADINGKEY";
                    compTable = "COMPSMTR";
                    break;

                case ServiceDefinitionAssetType.StormWaterMeter:
                    assetTypeString = "ASSETMANAGEMENT_STORM";
                    trackedTable = "STORMTRACKREADING";
                    trackedTableKey = "STORMTRACKEDREADINGKEY";
                    compTable = "COMPSTMT";
                    break;
            }
        }
        /// <summary>
        /// Retrieves the Impervious Area Only Flag enabled accounts with Parcel Impervious Area effective date.
        /// </summary>
        /// <returns>DataSet</returns>
        public override DataSet GetStormWaterUnbilledReadingQuery(IBillRun billRun, int lastRecordStart)
        {
            // Returns impervious-area rows for impervious-area-only service-point services as the
            // UNION of two selects: parcel impervious-area records with LotSz 0, and parcels with
            // a positive lot size with ImperviousAreaValue 0. UNION also removes identical rows
            // across the two.
            var data = new DataSet();
            var queryParameters = new DBParameterCollection();
            queryParameters.Add(new DBParameter("@FromDate", billRun.BillingPeriodFromDate, DbType.DateTime));
            queryParameters.Add(new DBParameter("@ToDate", billRun.BillingPeriodToDate, DbType.DateTime));
            // Only service-point services flagged as impervious-area-only are selected (the factory rates them as stormwater).
            queryParameters.Add(new DBParameter("@AssetType", (int)ServiceDefinitionAssetType.ServicePoint, DbType.Int32));
            queryParameters.Add(new DBParameter("@ImperviousAreaOnly", "Y", DbType.String));
            DBParameter extendedStopDttm, imperviousArea;
            // The first branch keeps the impervious-area record in effect at @FromDate plus any
            // that take effect by @ToDate. Example: records effective 30 and 10 days before the
            // period and one on day 15 inside it keep the last two. If no record is dated on or
            // before @FromDate, the subquery gives NULL and that parcel yields no row here.
            var readings = "SELECT Service.ACCOUNTKEY, Service.AccountServiceKey, " +
                                "Service.ImperviousPercentage, ServiceOptions.ASSETTYPE, " +
                                " ServiceOptions.ASSETTYPE, AddressParcelLink.PrclKey as ParcelKey, " +
                                " ParcelImperviousArea.EffectiveDate, " +
                                HelperMethods.GetNullFunc(
                                       billRun.GetProvider().
                                       PlatformVendor,
                                         "ParcelImperviousArea.ImperviousAreaValue", 0, "@ImperviousArea",
                                         out imperviousArea) + " as ImperviousAreaValue, 0 as LotSz " +
                                " FROM " + GetPagedAccountsQuery(billRun, lastRecordStart, queryParameters) +
                               " INNER JOIN BILLING.ACCOUNTSERVICE Service" +
                               " ON Service.AccountKey=PagedAccounts.AccountKey " +
                               " INNER JOIN BILLING.SERVICEOPTIONS ServiceOptions " +
                               " ON Service.ServiceOptionsKey=ServiceOptions.ServiceOptionsKey " +
                               " AND ImperviousAreaOnlyFlag = @ImperviousAreaOnly AND ServiceOptions.AssetType=@AssetType " +
                               " INNER JOIN PROPERTY.ADDRPRCL AddressParcelLink" +
                               " ON AddressParcelLink.AddrKey = PagedAccounts.AddrKey " +
                               " LEFT JOIN PROPERTY.PARCELIMPERVIOUSAREA ParcelImperviousArea " +
                               " ON ParcelImperviousArea.PRCLKEY=AddressParcelLink.PrclKey " +
                                " WHERE " + HelperMethods.GetNullFunc(
                                      billRun.UserInfo.GetProvider().
                                                PlatformVendor,
                                          "Service.STOPDTTM", billRun.BillingPeriodFromDate, "@BillingFrom",
                                           out extendedStopDttm)
                                           + " >= @FromDate " +
                                           " AND Service.STARTDTTM<=@ToDate AND ParcelImperviousArea.EffectiveDate<=@ToDate " +
                                           " AND ParcelImperviousArea.EFFECTIVEDATE >= " +
                                           " ( SELECT MAX(EffectiveDate) FROM PROPERTY.PARCELIMPERVIOUSAREA PIA " +
                                           " WHERE PIA.PrclKey=ParcelImperviousArea.PrclKey " +
                                           " AND PIA.EFFECTIVEDATE<= @FromDate GROUP BY PrclKey ) " +
                                           " UNION" +
                                           " SELECT Service.ACCOUNTKEY, Service.AccountServiceKey, " +
                                           "Service.ImperviousPercentage, ServiceOptions.ASSETTYPE, " +
                                           " ServiceOptions.ASSETTYPE, AddressParcelLink.PrclKey as ParcelKey, " +
                                           " Parcel.EffDate as EffectiveDate, " +
                                           " 0 as ImperviousAreaValue ,Parcel.LotSz " +
                                           " FROM " + GetPagedAccountsQuery(billRun, lastRecordStart, queryParameters) +
                                           " INNER JOIN BILLING.ACCOUNTSERVICE Service" +
                                           " ON Service.AccountKey=PagedAccounts.AccountKey " +
                                           " INNER JOIN BILLING.SERVICEOPTIONS ServiceOptions " +
                                           " ON Service.ServiceOptionsKey=ServiceOptions.ServiceOptionsKey " +
                                           " AND ImperviousAreaOnlyFlag = @ImperviousAreaOnly AND ServiceOptions.AssetType=@AssetType " +
                                           " INNER JOIN PROPERTY.ADDRPRCL AddressParcelLink" +
                                           " ON AddressParcelLink.AddrKey = PagedAccounts.AddrKey " +
                                           " INNER JOIN PROPERTY.PARCEL Parcel " +
                                           " ON Parcel.PRCLKEY = AddressParcelLink.PRCLKEY " +
                                            " WHERE " + HelperMethods.GetNullFunc(
                                               billRun.UserInfo.GetProvider().
                                                            PlatformVendor,
                                                             "Service.STOPDTTM", billRun.BillingPeriodFromDate,
                                                              "@BillingFrom", out extendedStopDttm)
                                                               + " >= @FromDate " +
                                                               " AND Service.STARTDTTM<=@ToDate AND Parcel.LotSz > 0 ";
            // Both out parameters are added only after the whole text is built; the stop-date out
            // parameter is set twice, once per UNION branch.
            AddParameter(queryParameters, imperviousArea);
            AddParameter(queryParameters, extendedStopDttm);
            var result = DatabaseOperations.ExecuteSelectQuery(readings,
                                                                   queryParameters, billRun.UserInfo, ref data);

            if (result.HasFailed)
            {
                throw new ResultException(result);
            }
            return data;
        }


        /// <summary>
        /// Fetch the Budget Billing Plan Details for the active applicable accounts
        /// </summary>
        public override Result GetBudgetBillingPlanDetails(IBillRun billRun, IEnumerable<Account> bbEnabledAccounts, out DataSet budgetBillingPlans)
        {
            // Unlike the other lookups, a failed select is not thrown; its Result is combined into
            // result and returned with whatever the DataSet holds.
            Result result = Result.Success;
            budgetBillingPlans = new DataSet();

            DBParameterCollection parameters = new DBParameterCollection();
            // The collection is passed to the query builder, which adds nothing to it; the query
            // text comes fully built from the query service.
            result += DatabaseOperations.ExecuteSelectQuery(GetBudgetBillingPlanQuery(billRun, bbEnabledAccounts, parameters), parameters,
                                                                billRun.UserInfo, ref budgetBillingPlans);
            return result;
        }
        
        /// <summary>
        /// Return the query for budget billing plan details.
        /// </summary>
        private string GetBudgetBillingPlanQuery(IBillRun billRun, IEnumerable<Account> bbEnabledAccounts,
                                                 DBParameterCollection parameters)
        {
            // The account keys are joined into one comma-separated string, so keys 10 and 20
            // become "10,20"; an empty account list gives an empty string.
            BillingQueryService billingQueryService = QueryService.ResolveFor<BillingQueryService>(billRun.UserInfo.UsersDefaultProvider);
            return billingQueryService.BudgetBillingPlansForAccounts(billRun.BillType.BillTypeKey, string.Join(",", bbEnabledAccounts.Select(account => account.AccountKey)));

        }
    }
}
