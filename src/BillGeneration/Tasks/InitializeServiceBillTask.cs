/*
 * Runs the initialization phase of a bill run for one batch of accounts. It loads the batch, then
 * queues ACCOUNTACTIVITY rows for each eligible account, one per billable line item setup of each
 * qualifying service. Invoke drives CreateAccountActivityForService, which filters the batch's
 * qualifying-services data set per account and passes each account's rows to InitializeService.
 * That method skips suspended services and checks the bill type's condition formula, then
 * CreateAccountActivityPerServiceOptions picks line item setups and queues rows through the
 * shared, lazily built insert builder. All queued rows are inserted in one batch inside a
 * transaction after the account loop, and the builder's AfterExecution handler maps failed rows
 * back to their accounts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Data;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.BatchProcessing;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Billing.BatchProcesses.BillGeneration.Statistics;
using Welririx.Core.Data.StmtHandler.SqlBuilder;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Tasks
{
    public class InitializeServiceBillTask : BillGenerationTask
    {
        /// <summary>
        /// Running count of queued activity rows. AddAccountActivity raises it, and the builder's
        /// AfterExecution handler lowers it for each reported row failure other than code 6011. It
        /// is only used in the closing log line.
        /// </summary>
        private int _accountActivityAdded = NullDefault.IntDefault;
        /// <summary>
        /// Line item setup tables keyed by service options key, filled on first request by
        /// GetBillTypeLineItemSetups and kept for the life of this task instance.
        /// </summary>
        private ListDictionary _billTypeLineItemCache;
        /// <summary>
        /// Backing field for Builder, created on first access and shared by every
        /// AddAccountActivity call so that all rows go out in one Execute.
        /// </summary>
        private IInsertSqlBuilder _builder;

        /// <summary>
        /// This text appears in the logging file.
        /// </summary>
        public override string Description
        {
            get { return "Initialize Service"; }
        }
        
        /// <summary>
        /// Parameterless c'tor required to deserialize this object properly.
        /// </summary>
        public InitializeServiceBillTask()
        {
        }

        public InitializeServiceBillTask(BillGenerationContext context, AccountList accounts)
            : base(context, accounts)
        {
        }

        /// <summary>
        /// Loads the account batch first because CreateAccountActivityForService walks
        /// Accounts.EligibleAccounts; a halt between the two steps skips activity creation. A
        /// successful run is replaced by ProcessHelper.GetWarningResult so that collected warnings
        /// reach LastInvocationResult, while failures are logged through Context and added as they
        /// are.
        /// </summary>
        public override void Invoke()
        {
            Result invocationResult = Result.Success;

            if (!IsHalting)
            {
                try
                {
                    ProcessLog.Publish(ProcessLog.BillRunLog, this, "Initialization Phase started.");
                    invocationResult = Accounts.LoadAccountsInBatch(Context.ClonedBillRun);
                    if (invocationResult.IsSuccess && !IsHalting)
                        invocationResult += CreateAccountActivityForService();
                    if (invocationResult.IsSuccess)
                        ProcessLog.Publish(ProcessLog.BillRunLog, this, "Initialization Phase ended successfully.");
                    else
                        Context.LogException(invocationResult, this);
                }
                catch (Exception e)
                {
                    // An exception escaping either step becomes error 2519999, chained onto any
                    // earlier results.
                    invocationResult += new Result(this, 2519999, ResultSeverity.Error, e);
                    ProcessLog.Publish(ProcessLog.BillRunLog, this, "Initialization Phase ended with errors.");
                    Context.LogException(invocationResult, this);
                }

                if (invocationResult.IsSuccess)
                    invocationResult = ProcessHelper.GetWarningResult();
            }

            LastInvocationResult += invocationResult;
        }

        public override void OnAfterInvoke(object source, BatchTaskEventArgs e)
        {
            // Logs the initialization-end phase status only once the account manager reports no
            // further batches, so earlier batches do not close the phase; a null manager skips the
            // check.
            if (Context.AccountManager != null && !Context.AccountManager.HasMoreAccounts)
                Context.Statistics.LogPhaseStatus(BillRunPhaseStatus.InitializationPhaseEnd);

            base.OnAfterInvoke(source, e);
        }

        #region Create Account Activity For Service
        /// <summary>
        /// Create records in AccountActivity table for service that has not been billed yet
        /// and its service start date has been on or before current date.
        /// These service are denoted by "B|SERVICEOPTIONS|SERVICESTARTDATE"
        /// in the LASTDATEARRAY column of table ACCOUNTSERVICE. (eg. "33/B|50087|12\08\2002$$$10001 | 23/B|50087|20\08\2002$ime|50038|BilledToDate")
        /// </summary>
        /// <returns></returns>
        private Result CreateAccountActivityForService()
        {
            Result invocationResult = Result.Success;
            // Qualifying services for the whole batch are loaded once from the batch's
            // LastRecordStart and then filtered per account below, rather than queried per
            // account.
            DataSet qualifyingAccounts = Context.AccountManager.LoadQualifyingAccountsForInitialization(Context.ClonedBillRun, this.Accounts.LastRecordStart);
            ProcessLog.Publish(ProcessLog.BillRunLog, this, " Creating up to " + qualifyingAccounts.Tables[0].Rows.Count + " activities in AccountActivity.");
            List<Account> finalAccountsWithNoActivity = new List<Account>();
            DataView qualifyingAccountsView = qualifyingAccounts.Tables[0].DefaultView;
            // invocationResult accumulates across accounts. It is reset to success only after a
            // failure has been recorded on a schedule with key above 1, so on other schedules the
            // first failed account stops the loop.
            foreach (Account account in Accounts.EligibleAccounts)
            {
                if (IsHalting) { break; }
                

                try
                {
                    // One DataView is reused and its RowFilter changed per account; ToTable copies
                    // the matching rows because the filter changes on the next iteration.
                    qualifyingAccountsView.RowFilter = "ACCOUNTKEY = " + account.AccountKey;
                    if (qualifyingAccountsView.Count > 0)
                        invocationResult += InitializeService(account, qualifyingAccountsView.ToTable());

                    // An account with no qualifying services and no budget billing is only logged
                    // when it moved in after the billing period. It becomes an exception when it
                    // is not final and the run demands one, and otherwise goes to
                    // PublishFinalAccountsWithNoActivity for removal. Budget-billing accounts with
                    // no services are left alone.
                    if (qualifyingAccountsView.Count == 0 && !account.IsOnBudgetBilling)
                    {
                        if (account.MoveInDate > Context.ClonedBillRun.BillingPeriodToDate)
                        {
                            ProcessLog.Publish(ProcessLog.BillRunLog, this, "Account " + account.AccountNumber + " not billed - Account moved in after the billing period to date.");
                        }
                        else if (account.AccountStatus != "F" && Context.ClonedBillRun.NoServicesToBillException)
                        {
                            invocationResult += new Result(-1L, ResultSeverity.Exception, "Account " + account.AccountNumber + " not billed – Account has no active services within the billing period.");
                        }
                        else
                        {
                            finalAccountsWithNoActivity.Add(account);
                        }
                    }

                    // Log failed invocation results for account.
                    if (invocationResult.HasFailed)
                    {
                        Accounts.AddFailedAccount(account, invocationResult, Context.ClonedBillRun);
                        // On schedules with key above 1 the failure sets the system-error flag and
                        // the loop continues with a clean result; otherwise the loop stops, though
                        // rows already queued are still inserted below.
                        if (Context.ClonedBillRun.Schedule.ScheduleKey > 1)
                        {
                            BillGenerationContext.HasSystemError = true;
                            invocationResult = Result.Success;
                        }
                        else break;
                    }
                }
                catch (Exception ex)
                {
                    // This also catches the ResultException thrown by GetBillTypeLineItemSetups
                    // when setups fail to load. The loop stops here whatever the schedule.
                    invocationResult += new Result(typeof(InitializeServiceBillTask), 2519999, ResultSeverity.Error, ex);
                    Accounts.AddFailedAccount(account, invocationResult, Context.ClonedBillRun);
                    break;
                }
            }

            {
                // TableInfo.Data holds the rows queued by AddAccountActivity across all accounts;
                // reading Builder here creates the builder even when nothing was queued.
                if (Builder.TableInfo.Data.Count > 0)
                {
                    Result transactionResult = Context.User.BeginTransaction("BR_INIT_INSERTACCNTACT");
                    if (transactionResult.IsSuccess)
                    {
                        int rowsAffected;
                        invocationResult += Builder.Execute(true, out rowsAffected);
                        transactionResult += Context.User.CommitTransaction("BR_INIT_INSERTACCNTACT");

                        // Row failures with codes 6011 and 24381 are dropped from the chain so
                        // that they alone do not fail the task; the AfterExecution handler
                        // likewise ignores 6011.
                        if (invocationResult.HasFailed)
                            invocationResult = invocationResult.GetResultChainWhereNot(x => x.Code == 6011L || x.Code == 24381L);
                    }
                    // Checked outside the success branch so that a failed BeginTransaction, where
                    // nothing was inserted, is also asserted.
                    transactionResult.Assert();
                }
                // As in the loop, schedules with key above 1 turn a failed insert into the
                // system-error flag and a success result.
                if (invocationResult.HasFailed && Context.ClonedBillRun.Schedule.ScheduleKey > 1)
                {
                    BillGenerationContext.HasSystemError = true;
                    invocationResult = Result.Success;
                }

                // Counts every account recorded as failed in this batch, whether by the loop or by
                // the insert handler.
                Context.Statistics.IncrementBillsInException(Accounts.FailedAccounts.Count);
                PublishFinalAccountsWithNoActivity(finalAccountsWithNoActivity);
                ProcessLog.Publish(ProcessLog.BillRunLog, this, _accountActivityAdded + " records added in AccountActivity.");

                return invocationResult;
            }
        }

        /// <summary>
        /// Removes the collected accounts from Accounts so later steps over this list skip them,
        /// then logs their numbers comma-separated; accounts numbered 100 and 200 are listed as
        /// "100,200".
        /// </summary>
        private void PublishFinalAccountsWithNoActivity(List<Account> finalAccountsWithNoActivity)
        {
            if (finalAccountsWithNoActivity.Count > 0)
            {
                Accounts.RemoveAll(x => finalAccountsWithNoActivity.Contains(x));
                bool first = true;
                StringBuilder finalAccounts = new StringBuilder();
                foreach (Account account in finalAccountsWithNoActivity)
                {
                    if (!first)
                        finalAccounts.Append(",");
                    else
                        first = false;
                    finalAccounts.Append(account.GetAccountProxy().Number);                
                }
                ProcessLog.Publish(ProcessLog.BillRunLog, this, String.Format("The following accounts that are in a Final status will be skipped due to them having no active services for the current bill run's bill type within the specified billing period. ( {0} )", finalAccounts.ToString()));
            }
        }

        /// <summary>
        /// Lazily creates the ACCOUNTACTIVITY insert builder and attaches its failure handler once.
        /// Each failure carries the IAccount given to AssociateWith and is mapped back by account
        /// key. A matching batch account is marked failed; with no match, the failure is saved
        /// straight to the process log. Code 6011 is ignored, and every other failure lowers
        /// _accountActivityAdded.
        /// </summary>
        private IInsertSqlBuilder Builder
        {
            get
            {
                if (_builder == null)
                {
                    _builder = Context.User.UsersDefaultProvider.SqlBuilder.CreateInsertBuilder(
                        "BILLING", "ACCOUNTACTIVITY");
                    _builder.AfterExecution += delegate(object source, SqlBuilderExecutionResultArgs args)
                        {
                            IEnumerable<AssociatedObjectResult<IAccount>> failures = args.GetResultFailures<IAccount>();
                            foreach (AssociatedObjectResult<IAccount> failure in failures)
                                if (failure.FailedResult.Code != 6011L)
                                {
                                    Account account = Accounts.SingleOrDefault(x => x.AccountKey == (int)failure.AssociatedObject.AccountKey);
                                    if (account != null)
                                        Accounts.AddFailedAccount(account, failure.FailedResult, Context.ClonedBillRun);
                                    else ProcessLog.Save(failure.AssociatedObject.AccountKey, failure.FailedResult, this, Context.ClonedBillRun.BillRunKey, Context.User, UserExceptionProcessType.BILLRUN, Context.ClonedBillRun.Schedule.ScheduleKey).Assert();
                                    _accountActivityAdded--;
                                }
                        };
                }
                return _builder;
            }
        }

        /// <summary>
        /// Processes one account's qualifying service rows in order and queues activity rows per
        /// service. The first failed result stops the remaining rows, and
        /// CreateAccountActivityForService then records the account as failed.
        /// </summary>
        private Result InitializeService(Account account, DataTable services)
        {
            Result invocationResult = Result.Success;
            IAccount accountProxy = null;

            // Suspended rows are counted up from NullDefault.IntDefault and reported only when the
            // count rose above it.
            int invalidServices = NullDefault.IntDefault;

            foreach (DataRow row in services.Rows)
            {
                if (IsHalting) break;

                DateTime suspendFromDate = HelperMethods.ParseDateTimeValue(row["SuspendFromDate"]);
                DateTime suspendToDate = HelperMethods.ParseDateTimeValue(row["SuspendToDate"]);

                // A row is skipped as suspended when a suspension date is set and the suspension
                // spans the whole billing period, starting on or before its from date and ending
                // on or after its to date. For a period of 1 Mar to 31 Mar, a suspension from 15
                // Feb to 10 Apr skips the row, but one from 10 Mar to 10 Apr does not, because it
                // starts after the period begins.
                if ((suspendFromDate != NullDefault.DateTimeDefault || suspendToDate != NullDefault.DateTimeDefault) && !(suspendToDate < Context.ClonedBillRun.BillingPeriodToDate || suspendFromDate > Context.ClonedBillRun.BillingPeriodToDate || suspendFromDate > Context.ClonedBillRun.BillingPeriodFromDate))
                {
                    // FCIA is suspended.
                    invalidServices++;
                    continue;
                }

                int accountKey = Converter.CastToInt(row["AccountKey"]);
                int serviceKey = Converter.CastToInt(row["AccountServiceKey"]);
                int serviceOptionsKey = Converter.CastToInt(row["ServiceOptionsKey"]);
                DateTime fixedChargeToDate = HelperMethods.ParseDateTimeValue(row["FCIABilledToDate"]);
                DateTime serviceStopDate = HelperMethods.ParseDateTimeValue(row["ServiceStopDate"]);

                // The proxy from AccountProxyCache is kept between rows and fetched again only
                // when the account key changes, so the bill type condition is evaluated per fetch
                // rather than per service.
                if (accountProxy == null || accountProxy.AccountKey != accountKey)
                {
                    invocationResult += BillGenerationContext.CacheManager.AccountProxyCache.TryGetValue(accountKey, out accountProxy);

                    if (invocationResult.IsSuccess)
                        // Check if the accounts which contain these services should be excluded from the Bill Run due to main condition formula failure.
                        invocationResult += LoadBillTypeEvaluateCondition(accountProxy);
                }

                if (invocationResult.IsSuccess)
                {
                    invocationResult += CreateAccountActivityPerServiceOptions(account, accountProxy, 
                        serviceKey, serviceOptionsKey, fixedChargeToDate, serviceStopDate);
                }

                if (invocationResult.HasFailed) break;
            }

            if (invalidServices > NullDefault.IntDefault)
                ProcessLog.Publish(ProcessLog.BillRunLog, this, " Skipped " + invalidServices + " Account services as they are being suspended.");
            
            return invocationResult;
        }

        /// <summary>
        /// Evaluates the run's bill type condition formula against the account proxy; a formula key
        /// of 1 or less means no check. A false outcome adds an Exception-severity result naming
        /// the account, and any thrown exception becomes error 2519993's sibling code 2519999.
        /// </summary>
        private Result LoadBillTypeEvaluateCondition(IAccount accountProxy)
        {
            Result invocationResult = Result.Success;

            try
            {
            BillType curBillType = BillGenerationContext.GetBillType(Context.ClonedBillRun.BillType.BillTypeKey, 
                Context.ClonedBillRun);

            if (curBillType != null)
            {
                int conditionFormulaKey = Converter.CastToInt(curBillType.ConditionFormulaKey);
                if (conditionFormulaKey > 1)
                {
                    bool conditionResult = true;

                    invocationResult += ProcessHelper.EvaluateConditionFormula(conditionFormulaKey, accountProxy, out conditionResult);

                    if (conditionResult == false)
                        // Account Condition formula has failed.
                        invocationResult += new Result(-1L, ResultSeverity.Exception, "Account " + accountProxy.Number + " not billed – Bill Type condition formula failed.");
                }
            } 
            }
            catch (Exception exception)
            {
                invocationResult += new Result(this, 2519999, ResultSeverity.Error, exception);
            }

            return invocationResult;
        }

        /// <summary>
        /// For one service, walks the line item setups linked to its service option on the run's
        /// bill type and queues a row for each setup that passes its condition formula and was not
        /// already billed in advance. The onBillLineItemSetupType list is new for each call, so
        /// line item types are deduplicated within one service only. Having no setups at all is
        /// error 2519993.
        /// </summary>
        private Result CreateAccountActivityPerServiceOptions(Account account, IAccount accountProxy, 
            int serviceKey, int serviceOptionskey, DateTime fixedChargeToDate, DateTime serviceStopDate)
        {
            Result invocationResult = Result.Success;

            DataTable billTypeLineItemSetups = GetBillTypeLineItemSetups(serviceOptionskey);
            if (billTypeLineItemSetups != null && billTypeLineItemSetups.Rows.Count > 0)
            {
                // array of Line Item Setup Types of Line Item Setup records that are on bill type.
                ArrayList onBillLineItemSetupType = new ArrayList();

                foreach (DataRow row in billTypeLineItemSetups.Rows)
                {
                    if (IsHalting) break;

                    // flag indicates whether to create account activity.
                    bool proceedCreateAccountActivity = true;
                    int conditionFormulaKey = Converter.CastToInt(row["CONDITIONFORMULAKEY"]);
                    int lineItemSetupKey = Converter.CastToInt(row["LINEITEMSETUPKEY"]);
                    string lineItemType = Converter.CastToString(row["LINEITEMTYPE"]);
                    bool baseOptionInd = Converter.CastToInt(row["SRVBASEDOPTIONINDICATOR"]) == 1 ? true : false;

                    // Check the line item setup's condition formula
                    if (conditionFormulaKey > 1)
                    {
                        // The formula reads the service being processed through
                        // BillRunContext.CurrentService, a new IAccountService that is given only
                        // this service key.
                        accountProxy.BillRunContext.CurrentService = ServerApplication.NewComponent<IAccountService>();
                        accountProxy.BillRunContext.CurrentService.AccountServiceKey = serviceKey;

                        invocationResult += ProcessHelper.EvaluateConditionFormula(
                            conditionFormulaKey, accountProxy, out proceedCreateAccountActivity);
                    }

                    if (invocationResult.IsSuccess)
                    {
                        // Proceed to create Account activity record for Line Item Setup Type initialized fixed charge.
                        if (proceedCreateAccountActivity)
                        {
                            // If it's a Fixed Charge Initialized by Fix Charge Interval, need to check whether a charge should be raised in advance,
                            // by comparing the billing to date with the FCIA's billed to date.
                            // Note: fixedChargeToDate do not have to be checked for NullDefault since if NullDefault, billedToDate >= fixedChargeToDate will be true.
                            if (baseOptionInd && (Context.ClonedBillRun.BillingPeriodToDate.Date <= fixedChargeToDate.Date || serviceStopDate != NullDefault.DateTimeDefault && serviceStopDate.Date <= fixedChargeToDate.Date))
                            {
                                // Reached for a service-based setup when the FCIA billed-to date
                                // is on or after the billing period's to date, or on or after a
                                // set service stop date. The charge was already raised ahead, so
                                // the account is flagged and no row is queued. With a period
                                // ending 31 Mar, a billed-to date of 30 Apr skips the setup, while
                                // 28 Feb lets it through.
                                account.BilledInAdvance = true;
                                continue;
                            }

                            invocationResult += CreateAccountActivityForLineItemSetupType(accountProxy, serviceKey,
                                lineItemSetupKey, lineItemType, ref onBillLineItemSetupType);
                        }
                    }
                    if (!invocationResult.IsSuccess) break;
                }
            }
            else
            {
                // Something is wrong because there are no Line Item Setup records on the Bill Type.
                // Hence, abortted the AccountService record, raising an exception.

                string exMessage = string.Format("Account {0} not billed – Line Item Setup for Account Service Option Key {1} does " +
                    "not exist on Bill Type.", accountProxy.Number, serviceOptionskey);

                invocationResult += new Result(this, 2519993, ResultSeverity.Error, exMessage);
            }

            return invocationResult;
        }

        #region BillType Line Item Setups
        /// <summary>
        /// Returns the setups for a service options key from the per-task cache, loading and
        /// caching them on first use. A failed load is not cached and throws ResultException
        /// instead of returning null.
        /// </summary>
        private DataTable GetBillTypeLineItemSetups(int serviceOptionskey)
        {
            Result invocationResult = Result.Success;

            if (_billTypeLineItemCache == null)
            {
                _billTypeLineItemCache = new ListDictionary();
            }

            DataTable billTypeLineItemSetups;

            if (_billTypeLineItemCache.Contains(serviceOptionskey))
            {
                // found.
                billTypeLineItemSetups = (DataTable)_billTypeLineItemCache[serviceOptionskey];
            }
            else
            {
                // load records 
                DataSet billTypeLineItemSetupsList = new DataSet();
                invocationResult += this.LoadByBillTypeAndServiceOptions(serviceOptionskey, ref billTypeLineItemSetupsList);

                if (invocationResult.IsSuccess)
                {
                    billTypeLineItemSetups = billTypeLineItemSetupsList.Tables[0];
                    _billTypeLineItemCache.Add(serviceOptionskey, billTypeLineItemSetups);
                }
                else
                    throw new ResultException(invocationResult);

            }

            return billTypeLineItemSetups;
        }

        /// <summary>
        /// Selects line item setups linked to the run's bill type for one service option whose
        /// effective range overlaps the billing period: effective on or before its to date, and
        /// expiring on or after its from date or never. Rows are sorted by CALCULATIONORDER and
        /// then newest EffDate first, so when two setups share a line item type, the one met first
        /// in that order gets the activity row.
        /// </summary>
        private Result LoadByBillTypeAndServiceOptions(
            int serviceOptionsKey, ref DataSet billTypeLineItemSetups)
        {
            Result invocationResult = Result.Success;
            StringBuilder sqlQuery = new StringBuilder();

            DBParameterCollection parameters = new DBParameterCollection
            {
                new DBParameter("@FromDate", Context.ClonedBillRun.BillingPeriodFromDate, DbType.DateTime),
                new DBParameter("@ToDate", Context.ClonedBillRun.BillingPeriodToDate, DbType.DateTime),
                // These are Bill Type Key and Service Option Key
                // to which the Line Item Setup records have to be links
                new DBParameter("@BillTypeKey", Context.ClonedBillRun.BillType.BillTypeKey, DbType.Int64),
                new DBParameter("@ServiceOptionsKey", serviceOptionsKey, DbType.Int64)
            };

            sqlQuery.Append(" SELECT LINEITEMSETUP.SERVICEOPTIONSKEY, LINEITEMSETUP.CONDITIONFORMULAKEY, LINEITEMSETUP.LINEITEMTYPE, BILLTYPELINEITEMSETUP.LINEITEMSETUPKEY, LINEITEMSETUP.SRVBASEDOPTIONINDICATOR");
            sqlQuery.Append(" FROM Billing.BILLTYPELINEITEMSETUP BILLTYPELINEITEMSETUP, Billing.LINEITEMSETUP LINEITEMSETUP ");
            sqlQuery.Append(" WHERE BILLTYPELINEITEMSETUP.LINEITEMSETUPKEY = LINEITEMSETUP.LINEITEMSETUPKEY ");
            sqlQuery.Append(" AND LINEITEMSETUP.EFFDATE<=@ToDate");
            sqlQuery.Append(" AND (LINEITEMSETUP.EXPDATE>=@FromDate OR LINEITEMSETUP.EXPDATE IS NULL ) ");
            sqlQuery.Append(" AND BILLTYPELINEITEMSETUP.BILLTYPEKEY=@BillTypeKey AND LINEITEMSETUP.SERVICEOPTIONSKEY=@ServiceOptionsKey");
            sqlQuery.Append(" ORDER BY CALCULATIONORDER, EffDate DESC ");

            invocationResult += DatabaseOperations.ExecuteSelectQuery(
                sqlQuery.ToString(), parameters, Context.User, ref billTypeLineItemSetups);

            return invocationResult;
        }
        #endregion

        /// <summary>
        /// Queues a row unless one for the same line item type was already queued for this service.
        /// A type is recorded only after a successful add and only when non-blank, so setups with a
        /// null or blank type each get their own row.
        /// </summary>
        private Result CreateAccountActivityForLineItemSetupType(IAccount account, int serviceKey, 
            int lineItemSetupKey, string lineItemTypeCode, ref ArrayList onBillLineItemSetupType)
        {
            Result invocationResult = Result.Success;

            if (!onBillLineItemSetupType.Contains(lineItemTypeCode))
            {
                invocationResult += AddAccountActivity(account, serviceKey, lineItemSetupKey);
                if (invocationResult.IsSuccess && lineItemTypeCode != null && lineItemTypeCode.Trim().Length > 0)
                    onBillLineItemSetupType.Add(lineItemTypeCode);
            }

            return invocationResult;
        }

        /// <summary>
        /// Queues one ACCOUNTACTIVITY row associated with the account so the builder's failure
        /// handler can map it back. The adjustment, one-off charge, payment, penalty, deposit, fee,
        /// refund, bill and line item keys are all set to 1, and ADDDTTM takes the bill run's
        /// context date. Nothing is written until Builder.Execute, so this always returns success.
        /// </summary>
        private Result AddAccountActivity(
            IAccount account, int serviceKey, int lineItemSetupKey)
        {
            Builder.AssociateWith(account).SetValueFor("ACCOUNTKEY", account.AccountKey, typeof(Int32)).SetValueFor(
            "ACCOUNTSERVICEKEY", serviceKey, typeof(Int32)).SetValueFor("ADJUSTMENTKEY", 1,
            typeof(Int32)).SetValueFor("ONEOFFCHARGEKEY", 1, typeof(Int32)).SetValueFor(
            "PAYMENTKEY", 1, typeof(Int32)).SetValueFor("PENALTYKEY", 1,
            typeof(Int32)).SetValueFor("DEPOSITCHARGEKEY", 1, typeof(Int32)).SetValueFor(
            "DEPOSITADJUSTMENTKEY", 1, typeof(Int32)).SetValueFor("APPFEEKEY", 
            1, typeof(Int32)).SetValueFor("REFUNDKEY", 1,
            typeof(Int32)).SetValueFor("LINEITEMSETUPKEY", lineItemSetupKey, typeof(Int32)).SetValueFor("BILLKEY",
            1, typeof(Int32)).SetValueFor("LINEITEMKEY", 1L, 
            typeof(Int64)).SetValueFor("ADDBY", Context.User.UserName, typeof(String)).SetValueFor("ADDDTTM", 
            Context.ClonedBillRun.GetBillGenerationsContextDate(), typeof(DateTime));
            _accountActivityAdded++;
            return Result.Success;
        }
        #endregion
    }
}
