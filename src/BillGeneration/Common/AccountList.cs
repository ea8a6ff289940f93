/*
 * Holds a batch of accounts for bill generation and carries them through loading, bill saving and
 * rollback. LoadQualifiedAccounts walks the accounts not yet marked failed. For each one it
 * filters the shared activity table, loads the account's details and records failures.
 * LoadAccountsInBatch, LoadAccountServicesInBatch and LoadSettlementSchedules fetch related
 * records in pages, either into the BillGenerationContext caches or onto budget billing plans.
 * Save has every saveable bill use one shared SQL builder storage service, runs all builders
 * registered there, and then undoes every recorded failed bill whose key is above 1. The
 * failed-account list, the lazily created builder service and the user set by Save are the state
 * these steps share.
 */
namespace Welririx.Billing.BatchProcesses.BillGeneration.Common
{
    #region Imports
    using System;
    using System.Data;
    using System.Linq;
    using System.Text;
    using System.Collections.Generic;
    using BillingCommon;
    using Welririx.Core;
    using Welririx.Core.Data;
    using Welririx.Core.Data.Paging;
    using Welririx.Core.Business;
    using Welririx.Core.Collection;
    using Welririx.Core.BatchProcessing;
    using Welririx.Core.AccessControl;
    using BudgetBilling;
    using Welririx.Core.Data.StmtHandler.SqlBuilder;
    #endregion Imports

    public class AccountList : List<Account>
    {
        #region Private Variables

        /// <summary>
        /// Filled only by AddFailedAccount. EligibleAccounts excludes these accounts, so once an
        /// account is added here, every later step that reads EligibleAccounts skips it.
        /// </summary>
        private readonly List<Account> _failedAccounts;
        /// <summary>
        /// Overwritten by the only constructor and read back unchanged through LastRecordStart.
        /// </summary>
        private readonly int _lastRecordStart = 1;
        /// <summary>
        /// Created on the first read of SqlBuilderService and then handed to bills and
        /// budget-billing accounts, so they all share one instance that ExecuteSqlBuilders drains.
        /// </summary>
        private ISqlBuilderStorageService _builderService;
        /// <summary>
        /// Null until Save runs on a non-empty list. It supplies the provider for a builder service
        /// first created after that point, and for UndoBill.
        /// </summary>
        private IAccessUser _user;
        #endregion Private Variables

        #region Constructors

        public AccountList(int lastRecordStart)
            : base()
        {
            _lastRecordStart = lastRecordStart;
            _failedAccounts = new List<Account>();
        }
        #endregion

        #region Public Properties

        public int LastRecordStart
        {
            get { return _lastRecordStart; }
        }

        /// <summary>
        /// Gets the failed accounts.
        /// </summary>
        /// <value>The failed accounts.</value>
        public List<Account> FailedAccounts
        {
            get { return _failedAccounts; }
        }

        /// <summary>
        /// Accounts that have not been identified as failed to generated bills.
        /// </summary>
        /// <value>The eligible.</value>
        public IEnumerable<Account> EligibleAccounts
        {
            // Re-evaluated on each enumeration, so an account added to the failed list during a
            // loop over this property drops out of the next enumeration. Each check is a linear
            // List.Contains over the failed list.
            get { return this.Where(account => !_failedAccounts.Contains(account)); }
        }

        /// <summary>
        /// Gets the eligible bills.
        /// </summary>
        /// <value>The eligible bills.</value>
        public IEnumerable<Bill> AllEligibleBills
        {
            get
            {
                // Flattens the bills of every account in the list, failed accounts included, and
                // keeps those whose CanSave is true. The anonymous pair only carries the bill
                // through the query.
                return (from account in this.SelectMany(account => account.Bills, (account, bill) => new { account, bill }) where account.bill.CanSave select account.bill);
            }
        }

        /// <summary>
        /// Gets the bills which are not eligible.
        /// </summary>
        /// <value>The eligible bills.</value>
        public IEnumerable<Bill> AllNonEligibleBills
        {
            get
            {
                // Same flattening as AllEligibleBills with the CanSave test negated, so each bill
                // falls in exactly one of the two sets as long as CanSave does not change between
                // reads.
                return (from account in this.SelectMany(account => account.Bills, (account, bill) => new { account, bill }) where !account.bill.CanSave select account.bill);
            }
        }

        /// <summary>
        /// Gets the number bills processed.
        /// </summary>
        /// <value>The number bills processed.</value>
        public int NumberBillsProcessed
        {
            get
            {
                // Subtracts every recorded failure whether or not that bill is in this list; e.g.
                // 10 saveable bills and 2 recorded failures give 8.
                return AllEligibleBills.Count() - BillGenerationContext.BillFailures.Count();
            }
        }

        /// <summary>
        /// Gets the number bill exceptions.
        /// </summary>
        /// <value>The number bill exceptions.</value>
        public int NumberBillExceptions
        {
            get
            {
                int resultedException = AllNonEligibleBills.Count();
                int unResultedException = BillGenerationContext.BillFailures.Count();
                // Example: 3 bills with CanSave false plus 2 recorded failures give 5.
                return resultedException + unResultedException;
            }
        }

        /// <summary>
        /// Gets the SQL builder storage service, creating it on first use.
        /// </summary>
        /// <value>The SQL builder service.</value>
        public ISqlBuilderStorageService SqlBuilderService
        {
            get
            {
                if (_builderService == null)
                {
                    // Uses the user's default provider only if Save has already set _user;
                    // otherwise the provider passed is null. The instance is then kept for the
                    // life of the list.
                    _builderService = new SqlBuilderStorageService(_user != null ? _user.UsersDefaultProvider : null);
                }
                return _builderService;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Loads the qualified accounts.
        /// </summary>
        /// <param name="clonedBillRun">The cloned bill run.</param>
        /// <param name="accountActivities"></param>
        /// <param name="meterReadings">The meter reading.</param>
        /// <param name="numberException">The number exception.</param>
        /// <param name="hasErrors"></param>
        /// <returns></returns>
        public Result LoadQualifiedAccounts(IBillRun clonedBillRun, DataTable accountActivities, DataSet meterReadings,
                                            ref int numberException, ref bool hasErrors)
        {
            // res carries over between accounts. It is reset to success only on the
            // continue-after-failure path below, and whatever it holds when the loop breaks or
            // ends is returned.
            Result res = Result.Success;
            DataView accountActivitiesView = accountActivities.DefaultView;
            foreach (Account account in EligibleAccounts)
            {
                try
                {
                    // Narrows the shared view to this account's activity rows; the numeric key is
                    // concatenated directly into the filter expression.
                    accountActivitiesView.RowFilter = "ACCOUNTKEY = " + account.AccountKey;

                    // Only process account if advanced service is active else process the next account
                    if (account.BilledInAdvance)
                    {
                        if (!account.IsFinal)
                        {
                            // For a non-final advance-billed account, counts the rows whose
                            // AccountServiceKey converts to a value above 1. With none, the
                            // account is skipped without being marked failed; otherwise
                            // BilledInAdvance is cleared and loading goes on.
                            int advaceBillServicesCount = accountActivitiesView.Cast<DataRowView>().Count(x =>
                                            Converter.CastToInt(x["AccountServiceKey"]) > 1);

                            if (advaceBillServicesCount == 0)
                            {
                                continue;
                            }

                            account.BilledInAdvance = false;
                        }
                        else if (accountActivitiesView.Count == 0)
                        {
                            // load account information
                            res = account.CheckAdvancedBillingFinal();
                        }
                    }

                    // Can be false here only if CheckAdvancedBillingFinal failed for this account;
                    // that skips the detail load and goes straight to the failure handling below.
                    if (res.IsSuccess)
                    {
                        // Only if we have some services need to be billed
                        if (accountActivitiesView.Count <= 0)
                        {
                            // An account with no activity rows is skipped without being counted or
                            // marked failed.
                            continue;
                        }

                        // ToTable copies only the rows matching the current filter, so the account
                        // receives just its own activities.
                        res += account.LoadAccountDetails(clonedBillRun, accountActivitiesView.ToTable(), meterReadings);
                    }

                    // if somewhere generate the result is failure or no bills generated, handles it here for single account bill generation
                    if (res.HasFailed || (res.IsSuccess && account.Bills.Count == 0))
                    {
                        // Only a result with code 3, when the bill run's NoReadyToBillException is
                        // off, is treated as informational and just published. Any other failure,
                        // and a success that produced no bills with a different code, marks the
                        // account failed and counts one exception.
                        if (res.Code == 3L && !clonedBillRun.NoReadyToBillException)
                        {
                            // this is the case that there is not bill to process, nothing failed
                            ProcessLog.Publish(ProcessLog.BillRunLog, "Bill generation for", res.Message);
                        }
                        else
                        {
                            // failed, need to handle it
                            AddFailedAccount(account, res, clonedBillRun);
                            numberException += 1;
                        }

                        // continue with the next account processing if schedule has more than 1 accounts
                        if (clonedBillRun.Schedule.ScheduleKey > 1)
                        {
                            // hasErrors is set only for outcomes that went down the failed-account
                            // path. res is then reset so the next account starts from success.
                            // When ScheduleKey is not above 1, the loop breaks and this result is
                            // returned.
                            if (res.Code != 3L || clonedBillRun.NoReadyToBillException)
                            {
                                hasErrors = true;
                            }

                            res = Result.Success;
                        }
                        else
                        {
                            // if it's a single account schedule, stop batch processing
                            break;
                        }
                    }
                }
                catch (Exception generalException)
                {
                    // An unexpected exception counts one exception, merges error 2519999 into res,
                    // logs it under the account and ends the whole loop. Unlike the path above,
                    // the account is not added to the failed list.
                    numberException += 1;
                    res += new Result(typeof(Account), 2519999L, ResultSeverity.Error, generalException);
                    res += ProcessLog.Save(account.AccountKey, res, this, clonedBillRun.BillRunKey, clonedBillRun.UserInfo,
                                           UserExceptionProcessType.None, clonedBillRun.Schedule.ScheduleKey);
                    break;
                }
            }

            // Counted after the loop, so accounts marked failed during this run are left out of
            // the published number.
            ProcessLog.Publish(ProcessLog.BillRunLog, this, EligibleAccounts.Count().ToString() + " Qualifying Account(s) have been found.");
            return res;
        }

        /// <summary>
        /// Saves the specified user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        public Result Save(IAccessUser user)
        {
            // An empty list returns at once without setting _user or running any builders.
            if (this.Count == 0)
            {
                return Result.Success;
            }

            // Set before SaveBills first reads SqlBuilderService, so a service created from this
            // point on gets this user's provider; UndoBill also relies on it.
            _user = user;

            Result res = Result.Success;
            // SaveBills returns nothing; each bill whose save fails is recorded through
            // BillGenerationContext.AddFailedBill instead.
            SaveBills();

            try
            {
                Result builderResult = ExecuteSqlBuilders();
                if (builderResult.HasFailed)
                {
                    res += builderResult;
                    // AddFailedBill passes over a bill that has already failed.
                    foreach (Bill bill in AllEligibleBills)
                    {
                        // A failed builder run is charged to every saveable bill, so all of them
                        // reach the undo loop below if their keys are above 1.
                        BillGenerationContext.AddFailedBill(bill, builderResult);
                    }
                }
            }
            finally
            {
                // Runs in finally, so even if executing the builders throws, bills already
                // recorded as failed are undone before the exception leaves Save. Each undo result
                // is merged into res.
                foreach (Bill failedBill in BillGenerationContext.BillFailures)
                {
                    if (failedBill.BillKey > 1)
                    {
                        res += UndoBill(failedBill.BillKey);
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Adds the failed account.
        /// </summary>
        /// <param name="account">The account.</param>
        /// <param name="res">The res.</param>
        /// <param name="clonedBillRun">The cloned bill run.</param>
        public void AddFailedAccount(Account account, Result res, IBillRun clonedBillRun)
        {
            // A repeated call for the same account is ignored, so each account is stored and
            // logged once. The log save's result goes to Assert.
            if (!_failedAccounts.Contains(account))
            {
                _failedAccounts.Add(account);
                ProcessLog.Save(account.AccountKey, res, this, clonedBillRun.BillRunKey, clonedBillRun.UserInfo,
                                UserExceptionProcessType.None, clonedBillRun.Schedule.ScheduleKey).Assert();
            }
        }

        public Result LoadSettlementSchedules(IBillRun billRun)
        {
            const string BillingPeriodTo = "@BillingPeriodTo";
            Result res = Result.Success;
            DateTime endBillingPeriod = billRun.BillingPeriodToDate;
            DataSet planSchedules = new DataSet();
            // Comma-separated plan keys of eligible budget-billing accounts. When it is empty, the
            // method returns success before any query runs.
            string keys = ContructPlanKeys();
            DBParameterCollection parameterCollection = new DBParameterCollection();
            parameterCollection.Add(new DBParameter(BillingPeriodTo, endBillingPeriod, DbType.DateTime));
            if (string.IsNullOrWhiteSpace(keys))
            {
                return res;
            }
            IEnumerable<Account> accounts = this.EligibleAccounts.Where(account => account.IsOnBudgetBilling);
            var queryService = QueryService.ResolveFor<BillingQueryService>(billRun.UserInfo.UsersDefaultProvider);
            // The key list is built into the query text; the billing period end date goes in as a
            // parameter.
            res += DataServices.ExecSQL(billRun.UserInfo.GetProvider(), queryService.ActiveSettlementSchedulesForAccounts(keys),
                             parameterCollection, out planSchedules);
            if (res.IsSuccess)
            {
                // When no data is found, the query result is returned unchanged and no plan is
                // touched.
                if (res.IsNoDataFound)
                {
                    return res;
                }
                foreach (Account account in accounts)
                {
                    // Each budget-billing account gets the shared builder service before its plans
                    // are initialized.
                    account.BuilderService = this.SqlBuilderService;
                    foreach (BudgetBillingPlan budgetBillingPlan in account.BudgetBillingPlans) {
                        var dataView = planSchedules.Tables[0].DefaultView;
                        // Compares the plan key as a quoted string. Each ToTable call makes a
                        // fresh copy of the matching rows, and a plan with no rows is left
                        // uninitialized.
                        dataView.RowFilter = string.Format(@"BUDGETBILLINGPLANKEY='{0}'", budgetBillingPlan.PlanKey);
                        if (dataView.ToTable().Rows.Count > 0) {
                            budgetBillingPlan.InitializeSettlementSchedules(dataView.ToTable());
                        }
                    }
                }
            }
            else
            {
                // Any query failure is replaced by one generic error result, so the original
                // failure details are not returned.
                res = new Result(649728905379998, ResultSeverity.Error,
                                 string.Format("Failed to load settlement schedules for a batch of accounts."));
            }
            return res;
        }

        internal Result LoadAccountsInBatch(IBillRun billRun)
        {
            Result res = Result.Success;
            // Pages over every account in the list, failed ones included, using the pager's
            // default page size.
            var listPager = new ListPager<Account>(this);
            IAccountCollection accounts = billRun.UserInfo.NewComponent<IAccountCollection>();
            // The same collection is reloaded for each page.
            accounts.MaxRecords = 0;

            foreach (ICollection rows in listPager.Batches)
            {
                var accountsToLoad = new List<Account>(rows.Cast<Account>());
                var operatives = new DBOperativeCollection();
                operatives.Add(new IDOperativeByCommonID("Billing", "Account.AccountKey", ComparisonOperator.In,
                                                   accountsToLoad.Select(i => i.AccountKey).ToArray()));
                // A failed page stops paging and its result is returned, while accounts from
                // earlier pages stay in the cache.
                res = accounts.Load(operatives);
                if (res.HasFailed)
                {
                    break;
                }
                foreach (IAccount account in accounts)
                {
                    account.BillRunContext.BillRunInProcess = billRun;
                    // Each loaded account gets the running bill run and is added to
                    // AccountProxyCache under its key.
                    BillGenerationContext.CacheManager.AccountProxyCache.Add(account.AccountKey, account);
                }
            }
            return res;
        }

        internal Result LoadAccountServicesInBatch(IBillRun billRun)
        {
            Result res = Result.Success;
            const string accountServiceParameterKey = "AccountServiceKey";
            IAccountServiceCollection accountServices = billRun.UserInfo.NewComponent<IAccountServiceCollection>();
            accountServices.MaxRecords = 0;

            List<int> serviceKeys = new List<int>();
            // Gathers the distinct AccountServiceKey values above 1 from the unprocessed
            // activities of the eligible accounts' bills. Tables without that column are skipped,
            // and a List.Contains check keeps each key once.
            foreach (Account account in this.EligibleAccounts)
            {
                foreach (Bill bill in account.Bills)
                {
                    foreach (DataRow unProcess in bill.UnprocessedActivities)
                    {
                        if (unProcess.Table.Columns.Contains(accountServiceParameterKey))
                        {
                            int serviceKey = Converter.CastToInt(unProcess[accountServiceParameterKey]);
                            if (serviceKey > 1 && !serviceKeys.Contains(serviceKey))
                            {
                                serviceKeys.Add(serviceKey);
                            }
                        }
                    }
                }
            }

            var listPager = new ListPager<int>(serviceKeys);
            // Page size comes from MaxBatchUpdateLimit, unlike LoadAccountsInBatch, which keeps
            // the pager default.
            listPager.MaxRecords = ServerApplication.SysConfig.MaxBatchUpdateLimit;
            foreach (ICollection rows in listPager.Batches)
            {
                var accountsToLoad = new List<int>(rows.Cast<int>());
                var operatives = new DBOperativeCollection();
                operatives.Add(new IDOperativeByCommonID("Billing", "AccountService.AccountServiceKey", ComparisonOperator.In,
                                                   accountsToLoad.ToArray()));
                // Same paging rule as LoadAccountsInBatch: a failed page stops the loop and is
                // returned, leaving earlier pages cached.
                res = accountServices.Load(operatives);
                if (res.HasFailed)
                {
                    break;
                }
                foreach (IAccountService accountService in accountServices)
                {
                    BillGenerationContext.CacheManager.AccountServiceProxyCache.Add(accountService.AccountServiceKey, accountService);
                }
            }

            return res;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Executes the SQL builders, and returns the failures of those that failed.
        /// </summary>
        private Result ExecuteSqlBuilders()
        {
            Result builderResult = Result.Success;
            int totalRowsAffected;
            // Works in passes: each pass runs a snapshot of the registered builders, removes
            // exactly those, then takes a new snapshot. Builders registered while a pass runs are
            // therefore executed in a later pass, until none remain.
            var allServices = SqlBuilderService.GetAll().ToArray();
            while (allServices.Count() > 0)
            {
                foreach (ITableInfoSqlBuilder service in allServices)
                {
                    ProcessLog.Publish(ProcessLog.BillRunLog, this,
                                       "Starting to execute builder for " + service.Schema + "." +
                                       service.Table);
                    ProcessLog.Publish(ProcessLog.BulkInsertLog,
                                       string.Format("Started {0}.{1}", service.Schema, service.Table));
                    // The affected row count is not used; only the result matters.
                    var res = service.Execute(out totalRowsAffected);
                    // A failed builder is logged and recorded. Execution carries on and Save
                    // reports the failure.
                    if (res.HasFailed)
                    {
                        ProcessLog.Publish(ProcessLog.BillRunLog, service, Converter.ResultToString(res));
                        // A failed builder's result is published and merged, and the remaining
                        // builders in the pass still run.
                        builderResult += res;
                    }
                    ProcessLog.Publish(ProcessLog.BillRunLog, this,
                                       "Completed executing builder for " + service.Schema + "." +
                                       service.Table);
                    ProcessLog.Publish(ProcessLog.BulkInsertLog,
                                       string.Format("Completed {0}.{1}", service.Schema, service.Table));
                }

                SqlBuilderService.Remove(allServices);
                allServices = SqlBuilderService.GetAll().ToArray();

            }
            return builderResult;
        }

        /// <summary>
        /// Undoes the bill.
        /// </summary>
        /// <param name="billKey">The bill key.</param>
        /// <returns></returns>
        private Result UndoBill(int billKey)
        {
            // Calls BILLING.USP_UNDOSINGLEBILL with the bill key through _user's default provider,
            // so it relies on Save having set the user.
            DBStmtAndAll sp = new DBStmtAndAll("BILLING.USP_UNDOSINGLEBILL");
            sp.StatementType = DBStatementType.StoredProcedure;
            sp.Parameters.Add(new DBParameter("@vBILLKEY", billKey, DbType.Int32)
            {
                Destination = DBParameter.ParameterDestination.Procedure,
            });
            ProcessLog.Publish("BillGenerator", @"Executing procedure BILLING.USP_UNDOSINGLEBILL for bill " + billKey);
            int totalRowsAffected;
            var res = DataServices.ExecSqlNonSelect(_user.UsersDefaultProvider, sp, out totalRowsAffected);
            ProcessLog.Publish("BillGenerator", @"Completed procedure BILLING.USP_UNDOSINGLEBILL for bill " + billKey + @".  Result is " + res.Message);
            return res;
        }

        private void SaveBills()
        {
            foreach (Bill bill in this.AllEligibleBills)
            {
                Result res = Result.Success;
                // Each bill gets the same service instance that ExecuteSqlBuilders later reads
                // from.
                bill.BuilderService = this.SqlBuilderService;
                res += bill.Save();
                if (res.HasFailed)
                {
                    // A failed save is recorded in the context and the loop continues with the
                    // next bill.
                    BillGenerationContext.AddFailedBill(bill, res);
                }
            }
        }

        private string ContructPlanKeys()
        {
            var builder = new StringBuilder();
            var accounts = EligibleAccounts.Where(account => account.IsOnBudgetBilling);
            foreach (var account in accounts)
            {
                var planKeys = string.Join(",", account.BudgetBillingPlans.Select(plan => plan.PlanKey));
                // A comma is added only between non-empty parts, so accounts without plans leave
                // no empty entries; e.g. plans {5,7}, none, {9} give "5,7,9".
                if (builder.Length > 0 && planKeys.Length > 0)
                {
                    builder.Append(",");
                }
                builder.Append(planKeys);
            }
            return builder.ToString();
        }
        #endregion Private Methods
    }
}
