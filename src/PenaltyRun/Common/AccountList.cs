/*
 * Holds the accounts loaded for a penalty run batch. It drives them through loading, calculation
 * and saving, and records each account that fails. LoadQualifiedAccounts fetches line item rows
 * and preloads the account components; LoadData then builds one Account per component that has
 * line items. CalculatePenalty and SavePenalty work only on EligibleAccounts, meaning accounts not
 * yet in PenaltyFailures. SavePenalty runs the SQL builders that bills queue on the shared
 * BuilderService, then calls a stored procedure to undo every account on the failure list.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchManager.Generation;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Data.StmtHandler;
using Welririx.Core.Data.StmtHandler.SqlBuilder;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    public class AccountList : List<Account>
    {
        #region Fields

        /// <summary>
        /// Created on first use of BuilderService and shared by every bill, so the inserts queued
        /// by Bill.CreateAccountActivity collect here until ExecuteSqlBuilders runs them.
        /// </summary>
        protected ISqlBuilderStorageService _builderService;

        #endregion

        #region Properties

        public PenaltyContext Context { get; internal set; }
        public ISqlBuilderStorageService BuilderService
        {
            get
            {
                if (_builderService == null)
                {
                    _builderService = new SqlBuilderStorageService(Context.ClonedPenalty.UserInfo.UsersDefaultProvider);
                }
                return _builderService;
            }
        }

        public List<PenaltyFailure> PenaltyFailures { get; internal set; }
        /// <summary>
        /// The filter is evaluated again on every enumeration and compares Account instances. An
        /// account added to PenaltyFailures during a loop is therefore skipped by later loops, and
        /// by the current loop if the loop has not reached it yet.
        /// </summary>
        public IEnumerable<Account> EligibleAccounts { get { return this.Where(account => !PenaltyFailures.Any(x => x.Account == account)); } }
        public decimal TotalChargeAmount
        {
            get
            {
                // The sum is cached on the first read, so later changes to bill amounts are not
                // reflected. If the total happens to equal the default sentinel, it is recomputed
                // on every read.
                if (_totalChargeAmount == NullDefault.DecimalDefault)
                {
                    _totalChargeAmount = (from account in this
                                          select (from bill in account.Bills
                                                  select bill.PenaltyAmount + bill.InterestAmount).Sum()).Sum();
                }
                return _totalChargeAmount;
            }
        }
        private decimal _totalChargeAmount = NullDefault.DecimalDefault;

        #endregion

        #region Ctor

        public AccountList(PenaltyContext context)
        {
            Context = context;
            PenaltyFailures = new List<PenaltyFailure>();
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Runs the fetch query with the context's parameters. Only when rows come back are the
        /// components for Context.AccountKeys loaded and matched to the rows. No rows gives a
        /// successful result and an empty list.
        /// </summary>
        public Result LoadQualifiedAccounts()
        {
            Result result = Result.Success;
            ProcessLog.Publish("LoadLineItemTask:LoadAccounts", "Loading Line Items for batch of Accounts.");

            DataSet dsTemp = null;

            result += DataServices.ExecSQL(Context.ClonedPenalty.UserInfo.GetProvider(), Context.FetchAccountsQuery, Context.Parameters, out dsTemp);
            if (result.IsSuccess)
            {
                DataTable dtTemp = dsTemp.Tables[0];
                ProcessLog.Publish("LoadLineItemTask:LoadAccounts", dtTemp.Rows.Count + " Line Items with delinquent balances retrieved successfully satisfying Penalty criteria.");

                if (dtTemp.Rows.Count > 0)
                {
                    // This must run before LoadData, because LoadData walks the cache that it
                    // fills.
                    result += PreLoadAccountComponents(Context.AccountKeys);
                    if (result.IsSuccess)
                    {
                        result += LoadData(dtTemp);
                    }
                }
                else
                {
                    ProcessLog.Publish("LoadLineItemTask:LoadAccounts", "No qualifying Line Items were found. Process is exiting...");
                }
            }
            return result;
        }
        /// <summary>
        /// Each account is logged only once. A repeat call for the same account does nothing, and
        /// does not set HasErrors again either.
        /// </summary>
        public void AddFailedAccount(Account account, Result result)
        {
            if (!AccountAlreadyLogged(account))
            {
                PenaltyFailures.Add(new PenaltyFailure(account, result));

                // The error is saved with the run's penalty key and schedule key. Assert is given
                // the abort message used if saving the error itself fails.
                ProcessLog.Save(account.AccountKey, result, this, account.Context.ClonedPenalty.PenaltyKey, account.Context.ClonedPenalty.UserInfo, UserExceptionProcessType.BillPenaltyRun, account.Context.ClonedPenalty.Schedule.ScheduleKey)
                        .Assert("Unable to save an error for account " + account.AccountNumber + ".  Aborting run. " + Converter.ResultToString(result));

                Context.HasErrors = true;
            }
        }

        /// <summary>
        /// Unlike AddFailedAccount, this saves nothing to the process log, and it sets HasErrors
        /// even when the account was already on the list.
        /// </summary>
        public void AddLevel1UserException(Account account, IUserException userException)
        {

            if (!AccountAlreadyLogged(account))
            {
                PenaltyFailures.Add(new PenaltyFailure(account, userException));
            }

            Context.HasErrors = true;
        }

        public Result CalculatePenalty()
        {
            Result result = Result.Success;

            try
            {
                // An exception thrown for any one account ends the whole loop and becomes the
                // returned error. A failed Result only marks that one account as failed.
                foreach (Account account in EligibleAccounts)
                {
                    Result subResult = Result.Success;
                    subResult += account.Calculate();
                    if (subResult.HasFailed)
                    {
                        Context.Accounts.AddFailedAccount(account, subResult);
                    }
                }
            }
            catch (Exception x)
            {
                result += new Result(-1, ResultSeverity.Error, x);
            }

            return result;
        }

        public Result SavePenalty()
        {
            Result result = Result.Success;

            try
            {
                foreach (Account account in EligibleAccounts)
                {
                    Result subResult = Result.Success;
                    // A level one exception has already put the account on the failure list, so
                    // the save is skipped here without calling AddFailedAccount.
                    subResult = account.EvaluateUserExceptions(out bool isLevelOneException);

                    if (subResult.IsSuccess && !isLevelOneException)
                    {
                        subResult = account.SavePenaltyForBills();
                    }

                    if (subResult.HasFailed)
                    {
                        Context.Accounts.AddFailedAccount(account, subResult);
                    }
                }

                // Runs after the loop so that every bill's queued account activity insert is sent
                // in one pass. Builder failure handlers can still add failed accounts during this
                // step.
                ExecuteSqlBuilders();
            }
            catch (Exception x)
            {
                result += new Result(-1, ResultSeverity.Error, x);
            }
            finally
            {
                // Placed in finally so failed accounts are undone even when the loop or the
                // builders throw. It covers every entry on the list, including failures recorded
                // while loading and calculating.
                result += HandleAccountExceptions();
            }

            return result;
        }

        private void ExecuteSqlBuilders()
        {
            ITableInfoSqlBuilder[] currentBuilders = BuilderService.GetAll().ToArray();
            // In cases where there are 
            // deeper levels of SqlBuilders
            // being associated to other SqlBuilders
            // during the iteration of BuilderService.Execute()
            // we need to grab the ones that have been added
            // and process those as well
            int recordsAffected = default;
            while (currentBuilders.Count() > 0)
            {
                foreach (ITableInfoSqlBuilder builder in currentBuilders)
                {
                    ProcessLog.Publish(ProcessLog.BillRunLog, this, "Starting to execute builder for " + builder.Schema + "." + builder.Table);
                    // A failed builder is only logged here. Row-level failures reach accounts
                    // through the builder's AfterExecution handler, such as the one
                    // Bill.CreateAccountActivity attaches.
                    Result tempResult = builder.Execute(out recordsAffected);
                    if (tempResult.HasFailed)
                    {
                        ProcessLog.Publish(ProcessLog.BillRunLog, builder, Converter.ResultToString(tempResult));
                    }
                    ProcessLog.Publish(ProcessLog.BillRunLog, this, "Completed executing builder for " + builder.Schema + "." + builder.Table);
                }
                // Executed builders are removed before the service is read again, so the loop ends
                // once a pass adds no new builders.
                BuilderService.Remove(currentBuilders);
                currentBuilders = BuilderService.GetAll().ToArray();
            }
        }

        private Result HandleAccountExceptions()
        {
            Result result = Result.Success;

            // One undo call is made per failure, and the results are combined, so one failed undo
            // does not stop the others.
            foreach (PenaltyFailure penaltyFailure in PenaltyFailures)
            {
                result += RevertDatabaseForFailure(penaltyFailure.Account.Context.ClonedPenalty.PenaltyKey, penaltyFailure.Account.AccountKey);
            }

            return result;
        }

        private Result RevertDatabaseForFailure(int penaltyKey, int accountKey)
        {
            // Undoes this run's penalty for a single account by calling the stored procedure with
            // the penalty key and the account key.
            DBStmtAndAll andAll = new DBStmtAndAll("BILLING.USP_UNDOSINGLEPENALTY");
            andAll.StatementType = DBStatementType.StoredProcedureType;
            andAll.Parameters.Add(new DBParameter("@vPENALTYKEY", penaltyKey, DbType.Int32) { Destination = DBParameter.ParameterDestination.Procedure });
            andAll.Parameters.Add(new DBParameter("@vACCOUNTKEY", accountKey, DbType.Int32) { Destination = DBParameter.ParameterDestination.Procedure });

            ProcessLog.Publish("PenaltyTask", "Executing procedure BILLING.USP_UNDOSINGLEPENALTY for account " + accountKey);
            // Runs on Context.User's default provider; the count of affected rows is not used.
            Result result = DataServices.ExecSqlNonSelect(Context.User.UsersDefaultProvider, andAll, out int rows);
            ProcessLog.Publish("PenaltyTask", "Completed procedure BILLING.USP_UNDOSINGLEPENALTY for account " + accountKey + ".  Result is " + result.Message);

            return result;
        }

        #endregion

        #region Private Methods
        private Result LoadData(DataTable lineItemData)
        {
            Result result = Result.Success;

            try
            {

                DataView lineItemView = lineItemData.DefaultView;
                Account account;
                Result subResult;
                DataTable dtFiltered;

                // Walks the preloaded components rather than the table rows. A component with no
                // matching line items is reported as a failure, and rows whose account key has no
                // loaded component are never visited.
                foreach (IAccount acct in _accountCache)
                {
                    account = null;
                    subResult = Result.Success;
                    try
                    {
                        // Each pass resets the filter on the same DefaultView. ToTable copies the
                        // matches, so the Account can filter its own copy by BillKey.
                        lineItemView.RowFilter = "AccountKey = " + acct.AccountKey;
                        if (lineItemView.Count > 0)
                        {
                            dtFiltered = lineItemView.ToTable();

                            // The first row supplies group, subgroup and cycle for the whole
                            // account.
                            account = new Account(dtFiltered.Rows[0], Context, acct);
                            subResult += account.LoadQualifiedBills(dtFiltered);

                            if (subResult.IsSuccess)
                            {
                                if (account.Bills.Count > 0)
                                {
                                    // Only accounts with at least one loaded bill join the list.
                                    // Failed accounts stay out of it but are still added to
                                    // PenaltyFailures, so SavePenalty undoes them as well.
                                    this.Add(account);
                                }
                                else
                                {
                                    subResult += new Result(-1, ResultSeverity.Error, string.Format("Account #{0} was identified as past due, but had no qualifying bills.", acct.Number));
                                }
                            }
                        }
                        else
                        {
                            // An Account is still built here so that the failure can be recorded
                            // against it.
                            account = new Account(null, Context, acct);
                            subResult += new Result(-1, ResultSeverity.Error, string.Format("Account #{0} was identified as past due, but had no qualifying bills.", acct.Number));
                        }
                    }
                    catch (Exception x)
                    {
                        // Catching the exception per account lets the rest of the batch load when
                        // one account throws.
                        subResult += new Result(-1, ResultSeverity.Error, x);
                    }
                    finally
                    {
                        // account can be null here if the constructor threw; the failure is then
                        // published to the process log instead.
                        if (subResult.HasFailed)
                        {
                            if (account != null)
                            {
                                Context.Accounts.AddFailedAccount(account, subResult);
                            }
                            else
                            {
                                ProcessLog.Publish("LoadLineItemTask:LoadAccounts", "Unable to load account #" + acct.Number + ". " + Converter.ResultToString(subResult));
                                Context.HasErrors = true;
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                result += new Result(-1, ResultSeverity.Error, x);
            }

            return result;
        }

        /// <summary>
        /// Filled by PreLoadAccountComponents and null until then. If LoadData runs first, it fails
        /// through its outer catch.
        /// </summary>
        List<IAccount> _accountCache;
        private Result PreLoadAccountComponents(IEnumerable<int> pagedAccountKeys)
        {
            Result result = Result.Success;

            IAccountCollection accounts = ServerApplication.NewComponent<IAccountCollection>();
            accounts.MaxRecords = 0;
            accounts.AutoPage = false;
            // With no keys, the collection is never loaded, and the cache is built from the
            // collection as it stands.
            if (pagedAccountKeys.Count() > 0)
            {
                // Query for the collection
                DBOperativeCollection ops = new DBOperativeCollection();
                // Loads all requested accounts in a single query, using an In comparison on
                // Account.AccountKey.
                ops.Add(new IDOperativeByCommonID("Billing", "Account.AccountKey", ComparisonOperator.In, (object)pagedAccountKeys.ToArray()));
                result = accounts.Load(ops);
            }
            _accountCache = new List<IAccount>(accounts.Cast<IAccount>());

            return result;
        }
        #endregion

        #region Private Helpers
        /// <summary>
        /// Compares instances, not keys. Account defines no equality of its own, so two Account
        /// objects for the same key count as different.
        /// </summary>
        private bool AccountAlreadyLogged(Account account)
        {
            return PenaltyFailures.Exists(x => x.Account == account);
        }
        #endregion
    }
}
