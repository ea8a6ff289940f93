/*
 * Selects the accounts that qualify for a bill run and hands them out in batches. It also builds
 * the SQL that later steps use to read account bills and activities. A lazily created ListPager of
 * account keys is shared under a lock. It is filled either from the bill run's preset
 * SelectedAccounts or from a query made of the from-clause helpers and a where clause that derived
 * classes supply. GetNextBatch advances the pager and writes the page's keys to
 * billRun.SelectedAccounts. It then loads full account rows from a derived table limited to those
 * keys; GetAccountBillsList uses the same derived table. The protected clause builders add each
 * named parameter at most once through AddParameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Data;
using Welririx.Core.Data.Paging;
using Welririx.Core.Data.Provider.Dialect;
using Welririx.Core.Security;

namespace Welririx.Billing.BatchProcesses.BillGeneration.AccountManagement
{
    public abstract class BaseAccountManager : IAccountManager
    {
        /// <summary>
        /// Guards creation and paging of _accountKeys and the _lastRecordStart counter across
        /// threads.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Null until the first GetListPager call; after that it is never reset, so every later
        /// batch and count on this instance uses the same key list.
        /// </summary>
        private ListPager<int> _accountKeys;
        /// <summary>
        /// One-based start passed to AccountList. It rises by _batchSize after each non-empty
        /// batch: with a batch size of 100 it goes 1, 101, 201.
        /// </summary>
        private int _lastRecordStart = 1;
        /// <summary>
        /// Volatile so a BatchSize set on one thread is seen by others that read it outside the
        /// lock.
        /// </summary>
        private volatile int _batchSize;

        #region constructor

        /// <summary>
        /// The commit number becomes the initial batch size; LoadListPager later caps it by
        /// MaxBatchUpdateLimit.
        /// </summary>
        protected BaseAccountManager(int commitNumber)
        {
            _batchSize = commitNumber;
        }

        #endregion

        public abstract DataSet LoadQualifyingAccountsForInitialization(IBillRun billRun, int lastRecordStart);
        public abstract string GetAccountActivitiesQuery(IBillRun clonedBillRun, int lastRecordStart, DBParameterCollection parameters);
        
        /// <summary>
        /// Derived classes supply the text that GetListPagerQuery places directly after "WHERE", so
        /// it must open with a condition rather than AND.
        /// </summary>
        protected abstract string GetDerivedTableWhereClause(IBillRun clonedBillRun, DBParameterCollection parameters);

        #region Properties

        /// <summary>
        /// Resolved from the current user's provider on every access, while several builders below
        /// take the dialect from clonedBillRun.GetProvider() instead.
        /// </summary>
        protected Dialect Dialect
        {
            get { return UserSecurityService.CurrentUser.GetProvider().Dialect; }
        }

        public int BatchSize
        {
            get { return _batchSize; }
            set { _batchSize = value; }
        }

        /// <summary>
        /// False until the pager exists and holds keys. Before the first page it reports true;
        /// after paging it follows the pager's HasMoreRecords.
        /// </summary>
        public bool HasMoreAccounts
        {
            get { lock (_sync) return _accountKeys != null && _accountKeys.Count > 0 && (_accountKeys.HasPaged.Value ? _accountKeys.HasMoreRecords.Value : true); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///   Retrieves the number of accounts associated with the specified bill run
        /// </summary>
        /// <param name="billRun">The bill run for which accounts will be counted</param>
        /// <returns>The number of accounts associated with the specified bill run</returns>
        public int GetTotalAccountsConsidered(IBillRun billRun)
        {
            // Creates the pager if needed, so calling this before GetNextBatch also fixes the key
            // list that batching will walk.
            var listPager = GetListPager(billRun);
            int totalCount = listPager.GetTotalCount();
            ProcessLog.Publish(ProcessLog.BillRunLog, "AccountManager:GetTotalAccountsConsidered", "Retrieved estimated " + totalCount + " qualifying accounts");
            return totalCount;
        }

        private ListPager<int> GetListPager(IBillRun billRun)
        {
            // Double-checked locking: the outer test skips the lock once the pager exists, and the
            // inner test stops two threads from both loading it. GetNextBatch calls this while
            // already holding _sync, which C# lock allows on the same thread.
            if (_accountKeys == null) 
                lock (_sync) 
                    if (_accountKeys == null)
                        _accountKeys = LoadListPager(billRun);
            return _accountKeys;
        }

        /// <summary>
        ///   Retrieves the accounts associated with the specified bill run and commit number
        /// </summary>
        /// <param name="billRun"> The bill run for which accounts will be retrieved</param>
        /// <returns>The accounts associated with the specified bill run</returns>
        public AccountList GetNextBatch(IBillRun billRun)
        {
            AccountList accounts = null;
            // Paging, setting SelectedAccounts and advancing _lastRecordStart happen under one
            // lock, so concurrent callers never share or skip a page.
            lock (_sync)
            {
                var listPager = GetListPager(billRun);
                listPager.PageNext();
                // Overwrites the run's selection. GetPagedAccountsQuery limits its derived table
                // to exactly these keys, so LoadAccounts has to come after this assignment.
                billRun.SelectedAccounts = listPager.List.Cast<int>().ToList();
                // An empty page leaves accounts null and _lastRecordStart unchanged.
                if (billRun.SelectedAccounts.Count > 0)
                {
                    accounts = LoadAccounts(billRun);
                    // Advances by _batchSize, not by the number of keys in the page, even when
                    // MaxRecords was capped lower or the last page is short.
                    _lastRecordStart += _batchSize;
                }
            }
            return accounts;
        }

        /// <summary>
        ///   Gets all the Accounts applicable for a specified bill run and their associated customer bills.
        /// </summary>
        /// <returns>
        ///   Dataset contains Accounts and its associated customer bill keys.
        /// </returns>
        public DataSet GetAccountBillsList(IBillRun billRun, int lastRecordStart)
        {
            // Adding @BillRunKey before building the derived table means the recalculate join,
            // which adds the same name through AddParameter, reuses this parameter.
            var result = Result.Success;
            var parameters = new DBParameterCollection { new DBParameter("@BillRunKey", billRun.BillRunKey, DbType.Int32) };

            // Joins the selected accounts to their bills in this run, giving one row per bill, so
            // an account with several bills in the run appears several times.
            string sqlQuery = "SELECT PagedAccounts.ACCOUNTKEY,BILLKEY,BILLTYPEKEY,PREVIOUSBILLKEY, BatchIdentifier "
                         + " FROM " + GetPagedAccountsQuery(billRun, lastRecordStart, parameters)
                         + " INNER JOIN BILLING.BILL Bill ON Bill.AccountKey = PagedAccounts.AccountKey "
                         + " WHERE BILLRUNKEY = @BillRunKey ";

            var dsAccountsBills = new DataSet();
            // Results are combined with +=; a failed query becomes a ResultException rather than
            // an empty data set.
            result += DatabaseOperations.ExecuteSelectQuery(sqlQuery, parameters, billRun.UserInfo, ref dsAccountsBills);
            if (result.HasFailed)
                throw new ResultException(result);

            return dsAccountsBills;
        }

        public DataSet GetAccountActivities(IBillRun clonedBillRun, int lastRecordStart)
        {
            var result = Result.Success;
            var parameters = new DBParameterCollection();

            // The derived class writes both the query text and its parameters into the empty
            // collection created above.
            var sqlQuery = GetAccountActivitiesQuery(clonedBillRun, lastRecordStart, parameters);
            var dsAccountActivities = new DataSet();
            result += DatabaseOperations.ExecuteSelectQuery(sqlQuery, parameters, clonedBillRun.UserInfo, ref dsAccountActivities);
            if (result.HasFailed)
                throw new ResultException(result);

            return dsAccountActivities;
        }

        public abstract DataSet GetUnbilledMeterReadingQuery(ServiceDefinitionAssetType assetType, IBillRun billRun, int lastRecordStart);
        public abstract DataSet GetStormWaterUnbilledReadingQuery(IBillRun billRun, int lastRecordStart);

        /// <summary>
        /// The base version returns success and a null data set; derived classes that load budget
        /// billing plans override it.
        /// </summary>
        public virtual Result GetBudgetBillingPlanDetails(IBillRun billRun, IEnumerable<Account> bbEnabledAccounts, out DataSet budgetBillingPlans)
        {
            budgetBillingPlans = null;
            return Result.Success;
        }

        #endregion

        #region Protected Methods

        #region Select

        /// <summary>
        /// Produces "( select ... from ... where Account.AccountKey in (...) ) PagedAccounts", a
        /// derived table that outer queries select from and join to by the PagedAccounts alias. The
        /// IN list joins with commas the names returned by HelperMethods.CreateParameters for the
        /// selected keys. GetNextBatch only reaches this with at least one key.
        /// </summary>
        protected string GetPagedAccountsQuery(IBillRun clonedBillRun, int lastRecordStart, DBParameterCollection parameters)
        {
            string[] arrParams = HelperMethods.CreateParameters(clonedBillRun.CommitNumber, clonedBillRun.SelectedAccounts, parameters);
            return string.Format(" ( select {0} from {1} where Account.AccountKey in ({2}) ) PagedAccounts ", GetDerivedTableSelectClause(), GetDerivedTableFromClause(clonedBillRun, parameters), String.Join(",", arrParams.Select(x => x).ToArray()));
        }

        protected string GetAccountActivitiesSelectClause(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            DBParameter adjAmountParameter;
            DBParameter depositAdjAmountParameter;
            DBParameter oneOffAmountParameter;

            // Several columns read PagedAccounts fields, so they depend on the column list in
            // GetDerivedTableSelectClause. The three amounts go through GetNullFunc with a 0.0
            // default, and the parameters it returns are added at the end.
            var strSelectClause = " PagedAccounts.AccountKey,  PagedAccounts.AddrKey, PagedAccounts.ParcelKey,  PagedAccounts.AccountStatus,PagedAccounts.DueDateDays, PagedAccounts.DueDateFormulaKey, PagedAccounts.DelinquentDateDays, PagedAccounts.DelinquentDateFormulaKey,  AccountActivity.AdjustmentKey, AccountActivity.LineItemSetupKey, AccountActivity.PaymentKey, AccountActivity.PenaltyKey,  AccountActivity.BillKey, AccountActivity.DepositAdjustmentKey,  AccountActivity.RefundKey, BillTypeLineItemSetup.BillTypeKey, BillTypeLineItemSetup.PENALTYPAYORDER, BillTypeLineItemSetup.PRINCIPALPAYORDER, BillTypeLineItemSetup.PRINTORDER,  LineItemSetup.TYPEINDICATOR, LineItemSetup.ONEOFFOPTIONINDICATOR, LineItemSetup.PRINTTEXT, BillTypeLineItemSetup.CALCULATIONORDER," +
                                       HelperMethods.GetNullFunc(clonedBillRun.GetProvider().PlatformVendor, "Adjustment.AMOUNT", 0.0, "@AdjustmentAmount", out adjAmountParameter) +
                                       " AS ADJUSTMENTAMOUNT, ADJUSTMENT.FULLYPAIDSTAT AS ADJUSTMENTISPAID " +
                                       ", " + HelperMethods.GetNullFunc(clonedBillRun.GetProvider().PlatformVendor, "DepositAdjustment.AMOUNT", 0.0, "@DepositAdjustmentAmount", out depositAdjAmountParameter) + " AS DEPOSITADJUSTMENTAMOUNT, DepositAdjustment.FULLYPAIDSTAT AS DEPOSITADJUSTMENTISPAID, " +
                                       " AccountActivity.ONEOFFCHARGEKEY, OneoffCharge.QUANTITY AS ONEOFFQUANTITY, " + HelperMethods.GetNullFunc(clonedBillRun.GetProvider().PlatformVendor, "OneoffCharge.AMOUNT", 0.0, "@OneOffChargeAmount", out oneOffAmountParameter) +
                                       " AS ONEOFFAMOUNT, OneoffCharge.FULLYPAIDSTAT AS ONEOFFISPAID, " +
                                       " OneoffCharge.PRINTTEXT AS ONEOFFPRINTTEXT, " +
                                       " Refund.RefundAmount, Adjustment.LineItemKey As AdjustmentLineItem, ";

            var previousBillFilter = "";

            // For a cancel-rebill, the previous bill must end before the reversed bill's period-to
            // date. This keeps the bill being reversed from being picked as the previous one.
            if (clonedBillRun.IsCancelReBill)
            {
                var reversedBill = ServerApplication.NewComponent<IBill>();
                reversedBill.BillKey = clonedBillRun.ReversedBillKey;
                reversedBill.Load().Assert("Unable to load reversed bill");
                AddParameter(parameters, new DBParameter("@ReverseBillToDate", reversedBill.BillingPeriodToDate, DbType.DateTime));
                previousBillFilter += " AND BILLPERTODATE < @ReverseBillToDate ";
            }

            // Correlated subquery returning the highest BILLKEY of the run's bill type for the
            // account, skipping interim bills, reversed bills and bills of this run. The bill type
            // key and run key are inlined as literals.
            var totalPreviousBillClause = "(SELECT MAX(BILLKEY) FROM BILLING.BILL WHERE ACCOUNTKEY=PagedAccounts.AccountKey AND BILLTYPEKEY="
                                          + clonedBillRun.BillType.BillTypeKey + " AND " + Dialect.RenderUpperExpression("INTERIMFLAG", "'N'")
                                          + " AND " + Dialect.RenderUpperExpression("REVERSEFLAG", "'N'") + " AND BILLRUNKEY <>"
                                          + clonedBillRun.BillRunKey + previousBillFilter + ")";

            // The same subquery text appears twice: once as PreviousBillKey and once nested to
            // fetch that bill's BILLPERTODATE as PreviousBillToDate.
            strSelectClause += totalPreviousBillClause + " AS PreviousBillKey, (SELECT BILLPERTODATE FROM BILLING.BILL WHERE BILLKEY = " + totalPreviousBillClause + ") AS PreviousBillToDate";

            // Added after the text is built. AddParameter skips names already present, so reusing
            // one collection across builders does not duplicate them.
            AddParameter(parameters, adjAmountParameter);
            AddParameter(parameters, depositAdjAmountParameter);
            AddParameter(parameters, oneOffAmountParameter);
            return strSelectClause;
        }

        protected string GetAccountActivitiesFromClause(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            // Starts with INNER JOIN, so it is meant to follow the PagedAccounts derived table in
            // a FROM clause.
            var strFromClause = " INNER JOIN BILLING.ACCOUNTACTIVITY AccountActivity ON AccountActivity.AccountKey=PagedAccounts.AccountKey "
                                + " INNER JOIN BILLING.LINEITEMSETUP LineItemSetup ON AccountActivity.LineItemSetupKey=LineItemSetup.LineItemSetupKey "
                                + " INNER JOIN BILLING.BILLTYPELINEITEMSETUP BillTypeLineItemSetup ON AccountActivity.LineItemSetupKey=BillTypeLineItemSetup.LineItemSetupKey "
                                + " INNER JOIN BILLING.BILLTYPE BillType ON BillTypeLineItemSetup.BillTypeKey=BillType.BillTypeKey ";

            // Only bill type keys above 1 narrow the setups. The condition is appended straight
            // after the BillType join, so it becomes part of that join's ON clause.
            if (clonedBillRun.BillType.BillTypeKey > 1)
            {
                if (parameters.Contains("@BillTypeKey") == null)
                    parameters.Add(new DBParameter("@BillTypeKey", clonedBillRun.BillType.BillTypeKey, DbType.Int32));
                strFromClause += " AND BillTypeLineItemSetup.BillTypekey=@BillTypeKey";
            }

            // The Bill join must exist exactly when GetAccountActivitiesWhereClause filters on
            // Bill columns: recalculate, or initialize phase while processing. Both methods test
            // the same flags and must change together.
            if ((clonedBillRun.IsInitializePhase && clonedBillRun.IsProcessing)
                || clonedBillRun.IsReCalculate )
            {
                strFromClause += " INNER JOIN BILLING.BILL Bill ON Bill.BillKey = AccountActivity.BillKey ";
            }

            // Left joins keep activities that have no matching charge, payment, adjustment,
            // deposit adjustment or refund. The two adjustment joins also require the adjustment
            // type to equal the activity's line item setup.
            string strLeftJoins = " LEFT JOIN BILLING.ONEOFFCHARGE OneoffCharge ON OneoffCharge.OneoffChargeKey = AccountActivity.OneoffChargeKey "
                               + " LEFT JOIN BILLING.PAYMENT Payment ON AccountActivity.PaymentKey=Payment.PayKey "
                               + " LEFT JOIN BILLING.ADJUSTMENT Adjustment ON AccountActivity.AdjustmentKey=Adjustment.AdjustmentKey "
                               + " AND Adjustment.AdjTypeSuKey = LineItemSetup.LineItemSetupKey "
                               + "LEFT JOIN BILLING.DEPOSITADJUSTMENT DepositAdjustment ON AccountActivity.DEPOSITADJUSTMENTKEY=DepositAdjustment.DEPOSITADJUSTMENTKEY "
                               + " AND DepositAdjustment.AdjTypeSuKey = LineItemSetup.LineItemSetupKey "
                               + " LEFT JOIN BILLING.REFUND Refund ON Refund.RefundKey = AccountActivity.RefundKey ";

            strFromClause += strLeftJoins;

            return strFromClause;
        }

        protected string GetAccountActivitiesWhereClause(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            var strWhere = new StringBuilder();
            // Each fragment starts with AND, so it must follow an existing condition. Recalculate
            // mode tests the joined Bill: key 1, or an unposted bill of this run.
            if (clonedBillRun.IsReCalculate)
            {
                strWhere.Append( " AND Bill.BillKey=1 "
                    + "OR ( " + Dialect.RenderUpperExpression("Bill.PostedFlag", "'N'") + " AND Bill.BillRunKey=" + clonedBillRun.BillRunKey + " ) ");
            }
            else if (clonedBillRun.IsInitializePhase && clonedBillRun.IsProcessing)
            {
                // In the initialize phase while processing, the joined bill must have key 1 and be
                // unposted.
                strWhere.Append(" AND Bill.BillKey=1 AND " + Dialect.RenderUpperExpression("Bill.PostedFlag", "'N'") + " ");
            }
            else
            {
                // Outside those modes no Bill join exists, so the test is on the activity's own
                // BillKey.
                strWhere.Append(" AND AccountActivity.BillKey=1 ");
            }

            if (clonedBillRun.IsCancelReBill)
            {
                // For a cancel-rebill, only activity added on or before the reversed bill's posted
                // time counts.
                strWhere.Append(" AND AccountActivity.ADDDTTM <= @AddDTTM ");
                parameters.Add(new DBParameter("@AddDTTM", clonedBillRun.ReversedBillPostedDateTime, DbType.DateTime));
            }
            return strWhere.ToString();
        }

        protected string GetOneoffChargeWhereClause(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            AddParameter(parameters, new DBParameter("@ToDate", clonedBillRun.BillingPeriodToDate, DbType.DateTime));
            // Activities with OneoffChargeKey 1 always pass. Those linked to a real charge pass
            // only if it was charged by the period-to date; for a period ending on the 31st, a
            // charge dated the 1st of the next month is excluded.
            return " AND (  AccountActivity.OneoffChargeKey>1 AND OneoffCharge.ChargedDTTM <= @ToDate "
                   + "OR AccountActivity.OneoffChargeKey = 1 ) ";
        }
        #endregion

        /// <summary>
        /// The collection's Contains returns null when no parameter has that name. The first value
        /// added under a name therefore wins and later duplicates are dropped.
        /// </summary>
        protected void AddParameter(DBParameterCollection collection, DBParameter parameter)
        {
            if (collection.Contains(parameter.ParameterName) == null)
                collection.Add(parameter);
        }

        #endregion

        #region Private Method

        private ListPager<int> LoadListPager(IBillRun billRun)
        {
            DataSet qualifyingAccounts = new DataSet();
            DBParameterCollection parameters = new DBParameterCollection();
            ListPager<int> listPager;
            // Preset selected accounts are used as given. Otherwise the qualifying query runs and
            // the first column of each row is cast to int and sorted ascending.
            if (billRun.SelectedAccounts != null && billRun.SelectedAccounts.Count > 0)
            {
                listPager = new ListPager<int>(billRun.SelectedAccounts);
            }
            else
            {
                string sqlQuery = GetListPagerQuery(billRun, parameters);
                // Assert on the query result stops loading when the query fails.
                DatabaseOperations.ExecuteSelectQuery(sqlQuery, parameters, billRun.UserInfo, ref qualifyingAccounts).Assert();
                listPager = new ListPager<int>(qualifyingAccounts.Tables[0].Rows.Cast<DataRow>().Select(x => Converter.CastToInt(x[0])).OrderBy(x => x).ToArray());
            }
            // MaxRecords is the smaller of the system limit and BatchSize: a limit of 500 with a
            // batch size of 1000 gives pages of 500. It is set once, so later BatchSize changes do
            // not resize pages.
            listPager.MaxRecords = ServerApplication.SysConfig.MaxBatchUpdateLimit < BatchSize ? ServerApplication.SysConfig.MaxBatchUpdateLimit : BatchSize;
            return listPager;
        }

        /// <summary>
        /// Returns an empty AccountList, not null, when the keyed query finds no rows, unlike
        /// GetNextBatch's null for an empty page.
        /// </summary>
        private AccountList LoadAccounts(IBillRun clonedBillRun)
        {
            var accounts = new AccountList(_lastRecordStart);
            ProcessLog.Publish(ProcessLog.BillRunLog, "AccountManager:LoadAccounts", "Loading qualifying batch of Accounts.");

            DataSet dsQualifyingAccounts = GetAccounts(clonedBillRun);
            ProcessLog.Publish(ProcessLog.BillRunLog, "AccountManager:LoadAccounts", dsQualifyingAccounts.Tables[0].Rows.Count + " qualifying Accounts have been found.");

            if (dsQualifyingAccounts.Tables[0].Rows.Count > 0)
            {
                accounts = PopulateAccounts(dsQualifyingAccounts.Tables[0]);
            }
            else
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, "AccountManager:LoadAccounts", "No qualifying Accounts were found. Process is exiting...");
            }

            return accounts;
        }

        private DataSet GetAccounts(IBillRun billRun)
        {
            var result = Result.Success;
            var parameters = new DBParameterCollection();
            // Selects every column of the derived table, which are the GetDerivedTableSelectClause
            // columns that AssignAccountValues reads from each row.
            var selectAccountsQuery = "SELECT * FROM " + GetPagedAccountsQuery(billRun, _lastRecordStart, parameters);

            var dsqualifyingAccounts = new DataSet();
            result += DatabaseOperations.ExecuteSelectQuery(selectAccountsQuery, parameters, billRun.UserInfo, ref dsqualifyingAccounts);
            if (result.HasFailed)
                throw new ResultException(result);

            return dsqualifyingAccounts;
        }

        /// <summary>
        /// Builds one Account per row, keyed by the row's AccountKey, and passes the whole row to
        /// AssignAccountValues to fill its values.
        /// </summary>
        private AccountList PopulateAccounts(DataTable accountActivities)
        {
            var accounts = new AccountList(_lastRecordStart);
            foreach (DataRow row in accountActivities.Rows)
            {
                int accountKey = Converter.CastToInt(row["AccountKey"]);
                var account = new Account(accountKey);
                account.AssignAccountValues(accountKey, row);
                accounts.Add(account);
            }
            ProcessLog.Publish(ProcessLog.BillRunLog, "AccountManager", accounts.Count + " Accounts have been found.");
            return accounts;
        }

        private string GetListPagerQuery(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            var sqlQuery = new StringBuilder();
            // Selects only AccountKey, which LoadListPager reads as the first column. The derived
            // class's where clause is the only filter, so the filter fragments below must be
            // combined there to have any effect.
            sqlQuery.Append("SELECT Account.AccountKey " + " FROM " + GetDerivedTableFromClause(clonedBillRun, parameters) + " WHERE " + GetDerivedTableWhereClause(clonedBillRun, parameters));
            return sqlQuery.ToString();
        }

        private string GetDerivedTableSelectClause()
        {
            // These columns define PagedAccounts. The activity select clause refers to several of
            // them by name, so renaming or removing one needs matching changes there.
            const string TableColumnSelectClause = " Account.AccountNumber, Account.AccountKey ,Account.AddrKey, Account.ParcelKey,Account.AccountStatus, " +
                                         " AccountClass.DueDateDays, AccountClass.DueDateFormulaKey, AccountClass.DelinquentDateDays, Account.MoveInDate, " +
                                           " AccountClass.DelinquentDateFormulaKey, Account.FREQUENCY AS AccountFCIAFrequency, Occupant, Account.BudgetBillingFlag, IdentityBank.DirectDebitStatus";

            return TableColumnSelectClause;
        }

        private string GetDerivedTableFromClause(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            // Both sides of the class join go through RenderUpperFunction, so class codes match
            // regardless of case.
            string lowerQualifyingAcctClass = clonedBillRun.GetProvider().Dialect.RenderUpperFunction("AccountClass.Code");
            string lowerAcctClass = clonedBillRun.GetProvider().Dialect.RenderUpperFunction("Account.AcctClass");

            // Direct debit and bank identity are left-joined, so accounts without direct debit
            // still qualify, with a null DirectDebitStatus.
            string strFromClause = GetSharedBillRunQualifyingAccountFromClause(clonedBillRun, parameters) +
                   string.Format(" INNER JOIN BILLING.CLASS AccountClass ON {0} = {1} LEFT JOIN BILLING.ACCOUNTDIRECTDEBIT AccountDirectDebit on Account.AccountKey = AccountDirectDebit.AccountKey LEFT JOIN RESOURCES.IDENTBANK IdentityBank on IdentityBank.IdentBankKey = AccountDirectDebit.IdentityBankingKey", lowerQualifyingAcctClass, lowerAcctClass);
            return strFromClause;
        }

        private string GetSharedBillRunQualifyingAccountFromClause(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            var strFromClause = GetBillRunQualifyingAccountFromClause();

            // The cycle and route joins are added under the same tests that
            // GetSharedBillRunQualifyingAccountWhereClause uses to refer to the Cycle and Route
            // aliases. Change the conditions together, or the where clause will name a missing
            // alias.
            if (clonedBillRun.BillingCycle.Code.Trim().Length > 0)
            {
                string lowerCycleCode = clonedBillRun.GetProvider().Dialect.RenderUpperFunction("Cycle.Code");
                string lowerAccountCycle = clonedBillRun.GetProvider().Dialect.RenderUpperFunction("Account.BillingCycle");

                strFromClause += string.Format(" INNER JOIN BILLING.CYCLE Cycle ON {0} = {1} ", lowerCycleCode, lowerAccountCycle);
            }

            if (clonedBillRun.Route.RouteKey > 1)
            {
                // Only the address's route entry at POSITION 1 is joined, so an address on several
                // routes is matched through that one route.
                strFromClause += " INNER JOIN METERMANAGEMENT_WATER.RTADDR RouteAddress ON RouteAddress.AddrKey = Account.AddrKey"
                                 + " AND RouteAddress.POSITION = 1 "
                                 + "INNER JOIN METERMANAGEMENT_WATER.ROUTE Route ON Route.RouteKey = RouteAddress.RouteKey ";
            }

            // In recalculate mode only accounts that already have a bill in this run qualify.
            if (clonedBillRun.IsReCalculate)
            {
                AddParameter(parameters, new DBParameter("@BillRunKey", clonedBillRun.BillRunKey, DbType.Int32));
                strFromClause += " INNER JOIN Billing.Bill ON Bill.AccountKey = Account.AccountKey AND Bill.BillRunKey = @BillRunKey ";
            }

            return strFromClause;
        }

        private string GetBillRunQualifyingAccountFromClause()
        {
            string strFromClause = " BILLING.ACCOUNT Account";
            return strFromClause;
        }

        protected string GetBillRunQualifyingAccountWhereClause(IBillRun clonedBillRun)
        {
            // Starts with a bare condition, so it can sit directly after WHERE. In resume mode,
            // once the run has bills, accounts already billed in this run are skipped.
            string strWhere = " " + Dialect.RenderUpperExpression("Account.SuspendFlag", "'N'") + " ";
            if (clonedBillRun.Bills.GetTotalCount() > 0 && clonedBillRun.IsResumeMode)
            {
                string strWhereClause = " AND Account.AccountKey NOT IN (select accountkey from billing.bill where billrunkey =" + clonedBillRun.BillRunKey;
                strWhere = strWhere + strWhereClause + ")";
            }

            return strWhere;
        }

        protected string GetSharedBillRunQualifyingAccountWhereClause(IBillRun clonedBillRun, DBParameterCollection parameters)
        {
            var sbWhereClause = new StringBuilder();

            // Each filter is added only when its code is non-blank, or when RouteKey is above 1
            // for the route. With every filter blank the result is an empty string.
            if (clonedBillRun.BillingCycle.Code.Trim().Length > 0)
            {
                AddParameter(parameters, new DBParameter("@Cycle", clonedBillRun.BillingCycle.Code, DbType.String));
                // Each fragment opens with AND, so the result must follow an existing condition
                // such as the suspend-flag test.
                sbWhereClause.Append(" AND " + Dialect.RenderUpperExpression("Cycle.Code", "@Cycle"));
            }

            if (clonedBillRun.Route.RouteKey > 1)
            {
                AddParameter(parameters, new DBParameter("@RouteKey", clonedBillRun.Route.RouteKey, DbType.Int32));
                sbWhereClause.Append(" AND Route.RouteKey = @RouteKey");
            }

            if (clonedBillRun.AccountArea.Code.Trim().Length > 0)
            {
                AddParameter(parameters, new DBParameter("@Area", clonedBillRun.AccountArea.Code, DbType.String));
                // Area, class and billing status are compared on Account columns through
                // RenderUpperExpression, so they need no extra join.
                sbWhereClause.Append(" AND " + Dialect.RenderUpperExpression("Account.Area", "@Area"));
            }

            if (clonedBillRun.AccountClass.Code.Trim().Length > 0)
            {
                AddParameter(parameters, new DBParameter("@AcctClass", clonedBillRun.AccountClass.Code, DbType.String));
                sbWhereClause.Append(" AND " + Dialect.RenderUpperExpression("Account.AcctClass", "@AcctClass"));
            }

            if (clonedBillRun.BillingStatus.Code.Trim().Length > 0)
            {
                AddParameter(parameters, new DBParameter("@BillingStatus", clonedBillRun.BillingStatus.Code, DbType.String));
                sbWhereClause.Append(" AND " + Dialect.RenderUpperExpression("Account.BLNGSTAT", "@BillingStatus"));
            }

            return sbWhereClause.ToString();
        }

        #endregion
    }
}
