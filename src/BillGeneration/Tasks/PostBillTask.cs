/*
 * Posts one batch of a bill run's generated bills inside a single named transaction. It links
 * existing account and deposit transactions to their new line items, inserts service, surcharge,
 * discount and, under a feature switch, budget settlement transactions, clears preselection flags,
 * sets account credit flags and finally marks the batch's bills posted. Invoke drives this through
 * PostBill and PostBillAndTransactions, where each step runs only while the accumulated Result is
 * successful and the task is not halting, then commits or rolls back by that Result. The linking,
 * insert, reset and posted-flag statements select bills by bill run key, by
 * Accounts.LastRecordStart as batch identifier and by a posted flag of "N", so the flag update
 * must follow them. Their SQL comes from a QueryService cached per provider type, in Oracle and
 * SQL Server variants.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Welririx.Core;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Resources;
using Welririx.Billing.BillingCommon;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Core.BatchManager;
using Account = Welririx.Billing.BatchProcesses.BillGeneration.Common.Account;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Tasks
{
    /// <summary>
    /// Batch task for one slice of accounts; everything it reads comes from the inherited Context
    /// (cloned bill run, user, statistics) and Accounts, whose LastRecordStart serves as the batch
    /// identifier in every batch-scoped statement below.
    /// </summary>
    public class PostBillTask : BillGenerationTask
    {
        /// <summary>
        /// Name passed to BeginTransaction, CommitTransaction and RollBackTransaction; the three
        /// calls in Invoke use this one constant so they all act on the same transaction.
        /// </summary>
        private const string _postBillsTransaction = "PostBills";
        /// <summary>
        /// Process-wide cache of query sets keyed by the runtime type of the user's default
        /// provider, shared by every task instance and thread; DefaultQueryService fills it under a
        /// lock.
        /// </summary>
        private static readonly IDictionary<Type, QueryService> _service = new Dictionary<Type, QueryService>(1);
        public PostBillTask() {}

        /// <summary>
        /// Receives the shared bill generation context and the account batch to post, both handed
        /// to the base class and read here through Context and Accounts.
        /// </summary>
        public PostBillTask(BillGenerationContext context, AccountList accounts) : base(context, accounts) {}

        /// <summary>
        /// Posting is skipped entirely when the task is halting, has no account batch or the cloned
        /// bill run is flagged to abort posting; in that case no transaction is opened and
        /// LastInvocationResult is still set, to Success.
        /// </summary>
        public override void Invoke()
        {
            Result resultStatus = Result.Success;
            if (!IsHalting && Accounts != null && !Context.ClonedBillRun.IsAbortPosting)
            {
                // BeginTransaction and PostBill run inside the delegate given to the provider's
                // ExecuteWithRetry, while the commit or rollback happens afterwards in finally,
                // outside that delegate.
                try
                {
                    // The below is the basis of how the data is updated when a PreSelectedAccounts bill run is posted
                    resultStatus += Context.User.GetProvider().ExecuteWithRetry(() =>
                    {
                        Result result = Result.Success;
                        // The transaction is opened before any statement so all posting SQL for
                        // this batch commits or rolls back as one unit; if opening fails, PostBill
                        // is not attempted and the delegate returns the failure.
                        result += Context.ClonedBillRun.BeginTransaction(_postBillsTransaction);
                        if (result.IsSuccess)
                            result += PostBill();
                        return result;
                    });
                }
                catch (Exception ex)
                {
                    // An exception from the retry call or the delegate becomes an error Result
                    // instead of propagating, so finally sees a failed status and rolls back
                    // rather than committing partial work.
                    resultStatus += new Result(this, 2519999, ResultSeverity.Error, ex);
                }
                finally
                {
                    // Commit happens only when the begin, every posting step that ran and the
                    // exception handling left the Result successful; a failed commit is added to
                    // resultStatus, which then becomes LastInvocationResult.
                    if(resultStatus.IsSuccess)
                        resultStatus += Context.ClonedBillRun.CommitTransaction(_postBillsTransaction);
                    else
                    {
                        // Rollback runs on any failure, including a failed BeginTransaction, and
                        // the combined Result, with the rollback outcome included, is logged
                        // through the context.
                        resultStatus += Context.ClonedBillRun.RollBackTransaction(_postBillsTransaction);
                        Context.LogException(resultStatus, this);
                    }
                }
            }
            // OnAfterInvoke reads this value, so it is assigned on every path, including the
            // skipped one and the failed one.
            LastInvocationResult = resultStatus;
        }

        /// <summary>
        /// Runs the core posting, then bill-type messages when the Spc4Specific switch is on, then
        /// the paid-status pass only for Transfers runs; a failed step skips the ones after it.
        /// Both optional steps run after UpdateBillPostedFlag: the message step works from the
        /// in-memory Accounts and the transfer query does not filter on the posted flag, so both
        /// still reach this batch's data.
        /// </summary>
        Result PostBill()
        {
            Result result = Result.Success;
            result += PostBillAndTransactions();
            if (result.IsSuccess && BillGenerationContext.FeatureSwitches.IsActivated(BillingFeatureSwitches.Spc4Specific))
                result += EvaluateAndSaveBillTypeMessages();
            if (result.IsSuccess && Context.ClonedBillRun.RunType == BillRunType.Transfers)
                result += SetPaidStatusForTransferredAccounts();
            return result;
        }

        /// <summary>
        /// Finds fee line items of this batch whose positive account transactions belong to an
        /// account other than the fee's billing account, then loads each of them and calls
        /// ValidatePaidStatusFlag on it.
        /// </summary>
        Result SetPaidStatusForTransferredAccounts()
        {
            var result = Result.Success;
            IDataReader reader;
            IList<long> idList = new List<long>();
            // One line item component serves every id: each pass sets LineItemKey and calls
            // LoadByKey before validating.
            var lineItem = ServerApplication.NewComponent<ILineItem>();

            // Parameter names are upper-case here to match CDRTransferredFeeLineItemsQuery
            // exactly.
            var parameters = new DBParameterCollection
            {
                new DBParameter("@BILLRUNKEY", Context.ClonedBillRun.BillRunKey, DbType.Int32),
                new DBParameter("@BATCHIDENTIFIER", Accounts.LastRecordStart, DbType.Int32)
            };

            // Unlike the other statements, this select runs through DataServices.ExecSQL on the
            // bill run user's default provider and hands back a reader through the out parameter.
            result += Welririx.Core.Data.DataServices.ExecSQL(Context.ClonedBillRun.UserInfo.UsersDefaultProvider, DefaultQueryService.CDRTransferredFeeLineItemsQuery, parameters, out reader);
            // All keys are copied into idList and the reader disposed before the first LoadByKey,
            // so no reader stays open while line items are loaded.
            using (reader)
                while (reader.Read())
                    idList.Add(Converter.ConvertToType<long>(reader[0]));

            foreach (long id in idList)
            {
                lineItem.LineItemKey = id;
                result += lineItem.LoadByKey();
                // ValidatePaidStatusFlag is called for an id only while the accumulated result is
                // still successful.
                if (result.IsSuccess)
                    result += lineItem.ValidatePaidStatusFlag();
            }

            return result;
        }

        /// <summary>
        /// Only the batch whose LastRecordStart is 1, and only after a successful invocation,
        /// records the PostingToLedger activity with TaskStarted and the default date; the base
        /// handler runs in every case.
        /// </summary>
        public override void OnAfterInvoke(object source, BatchTaskEventArgs e)
        {
            if (LastInvocationResult.IsSuccess && Accounts.LastRecordStart == 1)
            {
                //update begin date if record start = 1
                Context.Statistics.ManageActivity(TaskStarted, NullDefault.DateTimeDefault, BillRunActivityType.PostingToLedger);
            }
            base.OnAfterInvoke(source, e);
        }

        /// <summary>
        /// Order matters: the linking and insert statements and ResetPreSelectedAccounts select
        /// only bills whose posted flag is still N, so UpdateBillPostedFlag comes last; moved
        /// earlier, they would match no bills. Each step re-checks IsHalting, and a halt leaves the
        /// result as it was, so Invoke commits whatever steps already ran.
        /// </summary>
        Result PostBillAndTransactions()
        {
            Result result = Result.Success;
            if (!IsHalting)
                result += UpdateLineItemKeyInTransaction();

            if (result.IsSuccess && !IsHalting)
                result += InsertLineItemKeyInTransaction();

            // Preselection flags are reset only for preselected runs and interim bill runs;
            // ResetPreSelectedAccounts chooses which flag column by run type.
            if (result.IsSuccess && !IsHalting)
                if (Context.ClonedBillRun.IsPreselected || Context.ClonedBillRun.RunType == BillRunType.InterimBill)
                    result += ResetPreSelectedAccounts();

            if (result.IsSuccess && !IsHalting)
                result += UpdateAccountCredit();

            if (result.IsSuccess && !IsHalting)
                result += UpdateBillPostedFlag();
            return result;
        }

        /// <summary>
        /// Links existing transaction rows whose lineitemkey is still 1 to the line items of this
        /// batch's unposted bills through their account activity rows: account transactions first,
        /// then deposit transactions, the second only if the first succeeded.
        /// </summary>
        Result UpdateLineItemKeyInTransaction()
        {
            Result result = Result.Success;
            if (!IsHalting)
                result += UpdateAccountTransactions();

            if (result.IsSuccess && !IsHalting)
                result += UpdateDepositTransactions();
            return result;
        }

        /// <summary>
        /// Sets LineItemKey on account transactions still at lineitemkey 1 that match an account
        /// activity row of an unposted bill in this run and batch, by adjustment key, one-off
        /// charge key or app fee key, each key compared only when above 1. The affected-row count
        /// is logged only on success.
        /// </summary>
        Result UpdateAccountTransactions()
        {
            ProcessLog.Publish(ProcessLog.BillRunLog, this,
                "Updating Account Transactions...");

            DBParameterCollection parameters = new DBParameterCollection
                                                   {
                                                       new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32),
                                                       new DBParameter("@BatchIdentifier", Accounts.LastRecordStart, DbType.Int32),
                                                       new DBParameter("@Posted", "N", DbType.String)
                                                   };

            int affectedRowsCount;
            Result result = DatabaseOperations.ExecuteNonSelectQuery(DefaultQueryService.UpdateAccountTransactions, parameters, Context.User,
                                                                      out affectedRowsCount);
            if (result.IsSuccess)
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                    "Successfully updated " + affectedRowsCount + " Account Transaction(s).");
            }

            return result;
        }

        /// <summary>
        /// Same linking for deposit transactions, matched on deposit charge key, deposit adjustment
        /// key or app fee key, again each only when above 1.
        /// </summary>
        Result UpdateDepositTransactions()
        {
            ProcessLog.Publish(ProcessLog.BillRunLog, this,
                "Updating Account Deposit Transactions...");

            DBParameterCollection parameters = new DBParameterCollection
                                                   {                                                       
                                                       new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32),
                                                       new DBParameter("@BatchIdentifier", Accounts.LastRecordStart, DbType.Int32),
                                                       new DBParameter("@Posted", "N", DbType.String)
                                                   };

            int affectedRowsCount;
            Result result = DatabaseOperations.ExecuteNonSelectQuery(DefaultQueryService.UpdateDepositTransactions, parameters, Context.User,
                                                                      out affectedRowsCount);
            if (result.IsSuccess)
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                    "Successfully updated " + affectedRowsCount + " Deposit Transaction(s).");
            }

            return result;
        }

        /// <summary>
        /// Creates new account transactions from this batch's line items in a fixed order: service
        /// charges, surcharges, discounts, then budget settlement work when the BudgetBilling
        /// switch is on. A failure stops the later inserts, and all three shown inserts read only
        /// unposted bills, so they must run before UpdateBillPostedFlag.
        /// </summary>
        Result InsertLineItemKeyInTransaction()
        {
            Result result = Result.Success;

            result += InsertService();
            if (result.IsSuccess)
                result += InsertSurcharge();
            if (result.IsSuccess)
                result += InsertDiscount();
            if (result.IsSuccess && HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.BudgetBilling))
                result += UpdateBudgetedBills();
            return result;
        }

        /// <summary>
        /// Updates settlement line item keys first, inserts settlement charges second and updates
        /// cumulative variance last, each later step running only while the result is successful.
        /// The three statements come from BillingQueryService, resolved per provider through
        /// BillingCommon.QueryService rather than DefaultQueryService.
        /// </summary>
        Result UpdateBudgetedBills()
        {
            Result result = Result.Success;
            ProcessLog.Publish(ProcessLog.BillRunLog, this,
                "Updating SettlementLineItemKeys.");
            result += UpdateSettlementLineItemKeys();
            ProcessLog.Publish(ProcessLog.BillRunLog, this,
                "Updated SettlementLineItemKeys successfully.");

            if (result.IsSuccess)
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                "Inserting SettlementLineItem information to AccountTran.");
                result += InsertSettlementCharges();
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                    "Successfully inserted SettlementLineItem information to AccountTran.");
            }

            if (result.IsSuccess)
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                    "Updating cumulative variance on budgeted bills.");
                result += UpdateCumulativeVarianceOnBudgetedBills();
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                    "Successfully updated cumulative variance on budgeted bills.");
            }

            return result;
        }

        /// <summary>
        /// Inserts one Charge/Principal account transaction per line item with AccountServiceKey
        /// above 1 on this batch's unposted bills, with the amount taken from LineItemAmt. Example:
        /// a bill with three service line items yields three ACCTTRAN rows, all dated with
        /// BillGenerateDate, which is also logged to the millisecond.
        /// </summary>
        Result InsertService()
        {
            ProcessLog.Publish(ProcessLog.BillRunLog, this, "Inserting service transactions for batch " + Accounts.LastRecordStart + " using Tran Date Time: " + Context.ClonedBillRun.BillGenerateDate.ToString("yyyy-MM-dd HH:mm:ss.fff"));

            // Enum values are cast to int because the statement writes them into the integer
            // TRANSACTIONTYPE and TRANSACTIONDESIGNATOR columns; @TypePrincipal carries the
            // designator.
            var parameters = new DBParameterCollection
            {
                new DBParameter("@TypeCharge", (int) TransactionType.Charge, DbType.Int32),
                new DBParameter("@TypePrincipal", (int) TransactionDesignator.Principal, DbType.Int32),
                new DBParameter("@EmployeeId", Context.User.Employee.EmployeeID, DbType.String),
                new DBParameter("@UserName", Context.User.UserName, DbType.String),
                new DBParameter("@TransactionDateTime", Context.ClonedBillRun.BillGenerateDate, DbType.DateTime),
                new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32),
                new DBParameter("@BatchIdentifier", Accounts.LastRecordStart, DbType.Int32),
                new DBParameter("@Posted", "N", DbType.String)
            };

            int affectedRowsCount;
            Result result = DatabaseOperations.ExecuteNonSelectQuery(DefaultQueryService.InsertAccountServiceTransactions, parameters, Context.User,
                                                                      out affectedRowsCount);
            if (result.IsSuccess)
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                    "Successfully inserted " + affectedRowsCount + " account service transactions.");
            }

            return result;
        }

        /// <summary>
        /// Shares InsertSurchargeOrDiscountTransactions with InsertDiscount; the two differ only in
        /// type, designator and the OneOffOption that filters line item setups, here Charge, Fee
        /// and OneOff.Surcharge.
        /// </summary>
        Result InsertSurcharge()
        {
            ProcessLog.Publish(ProcessLog.BillRunLog, this, "Inserting Surcharges...");

            var parameters = new DBParameterCollection
            {
                new DBParameter("@TypeCharge", (int) TransactionType.Charge, DbType.Int32),
                new DBParameter("@TypePrincipal", (int) TransactionDesignator.Fee, DbType.Int32),
                new DBParameter("@EmployeeId", Context.User.Employee.EmployeeID, DbType.String),
                new DBParameter("@UserName", Context.User.UserName, DbType.String),
                new DBParameter("@TransactionDateTime", Context.ClonedBillRun.BillGenerateDate, DbType.DateTime),
                new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32),
                new DBParameter("@BatchIdentifier", Accounts.LastRecordStart, DbType.Int32),
                new DBParameter("@OneOffOption", (int) OneOff.Surcharge, DbType.Int32),
                new DBParameter("@Posted", "N", DbType.String)
            };

            int affectedRowsCount;
            Result result = DatabaseOperations.ExecuteNonSelectQuery(DefaultQueryService.InsertSurchargeOrDiscountTransactions, parameters, Context.User,
                                                                      out affectedRowsCount);
            if (result.IsSuccess)
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                    "Successfully inserted " + affectedRowsCount + " surcharge(s).");
            }

            return result;
        }

        /// <summary>
        /// Same statement as InsertSurcharge, but rows are written with Adjustment as both type and
        /// designator and only setups whose OneOffOptionIndicator equals OneOff.Discount qualify.
        /// </summary>
        Result InsertDiscount()
        {
            ProcessLog.Publish(ProcessLog.BillRunLog, this, "Inserting Discounts...");

            var parameters = new DBParameterCollection
            {
                new DBParameter("@TypeCharge", (int) TransactionType.Adjustment, DbType.Int32),
                new DBParameter("@TypePrincipal", (int) TransactionDesignator.Adjustment, DbType.Int32),
                new DBParameter("@EmployeeId", Context.User.Employee.EmployeeID, DbType.String),
                new DBParameter("@UserName", Context.User.UserName, DbType.String),
                new DBParameter("@TransactionDateTime", Context.ClonedBillRun.BillGenerateDate, DbType.DateTime),
                new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32),
                new DBParameter("@BatchIdentifier", Accounts.LastRecordStart, DbType.Int32),
                new DBParameter("@OneOffOption", (int) OneOff.Discount, DbType.Int32),
                new DBParameter("@Posted", "N", DbType.String)
            };

            int affectedRowsCount;
            Result result = DatabaseOperations.ExecuteNonSelectQuery(DefaultQueryService.InsertSurchargeOrDiscountTransactions, parameters, Context.User,
                                                                     out affectedRowsCount);
            if (result.IsSuccess)
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                    "Successfully inserted " + affectedRowsCount + " discount(s).");
            }

            return result;
        }

        /// <summary>
        /// Inserts Charge/Principal transactions for settlement line items with the
        /// OneOff.Settlement option and the same parameter set as the surcharge and discount
        /// inserts; the SQL is BillingQueryService.InsertSettlementTransactions for the bill run
        /// user's default provider.
        /// </summary>
        private Result InsertSettlementCharges()
        {
            var result = Result.Success;
            ProcessLog.Publish(ProcessLog.BillRunLog, this,
                string.Format("Inserting Settlement Charges"));

            var parameters = new DBParameterCollection
            {
                new DBParameter("@TypeCharge", (int) TransactionType.Charge, DbType.Int32),
                new DBParameter("@TypePrincipal", (int) TransactionDesignator.Principal, DbType.Int32),
                new DBParameter("@EmployeeId", Context.User.Employee.EmployeeID, DbType.String),
                new DBParameter("@UserName", Context.User.UserName, DbType.String),
                new DBParameter("@TransactionDateTime", Context.ClonedBillRun.BillGenerateDate, DbType.DateTime),
                new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32),
                new DBParameter("@BatchIdentifier", Accounts.LastRecordStart, DbType.Int32),
                new DBParameter("@OneOffOption", (int) OneOff.Settlement, DbType.Int32),
                new DBParameter("@Posted", "N", DbType.String)
            };

            // Resolved again on each call from the bill run user's default provider.
            var query = BillingCommon.QueryService.ResolveFor<BillingQueryService>(Context.ClonedBillRun.UserInfo.UsersDefaultProvider);

            int affectedRowsCount;
            result = DatabaseOperations.ExecuteNonSelectQuery(query.InsertSettlementTransactions, parameters, Context.User,
                    out affectedRowsCount);

            if (result.IsSuccess)
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                                   string.Format("Successfully inserted {0} settlement charge(s).", affectedRowsCount));
            }

            return result;
        }

        /// <summary>
        /// Its parameters are the bill run key and BillingPeriodToDate only; unlike the
        /// batch-scoped statements in this class, no batch identifier is passed.
        /// </summary>
        private Result UpdateSettlementLineItemKeys()
        {
            var result = Result.Success;

            var parameters = new DBParameterCollection
                                 {
                                     new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32),
                                     new DBParameter("@BillingPeriodToDate", Context.ClonedBillRun.BillingPeriodToDate, DbType.DateTime),
                                 };
            var query = BillingCommon.QueryService.ResolveFor<BillingQueryService>(Context.ClonedBillRun.UserInfo.UsersDefaultProvider);

            int affectedRowsCount;
            result = DatabaseOperations.ExecuteNonSelectQuery(query.UpdateSettlementSchedulesLineItemKey, parameters, Context.User,
                    out affectedRowsCount);

            if (result.IsSuccess)
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                                   string.Format("Successfully updated SettlementLineItemKeys for:{0} records", affectedRowsCount));
            }

            return result;
        }

        private Result UpdateCumulativeVarianceOnBudgetedBills()
        {
            var result = Result.Success;

            var parameters = new DBParameterCollection
                                 {
                                     new DBParameter("@billrunkey", Context.ClonedBillRun.BillRunKey, DbType.Int32),
                                 };
            var query = BillingCommon.QueryService.ResolveFor<BillingQueryService>(Context.ClonedBillRun.UserInfo.UsersDefaultProvider);

            int affectedRowsCount;
            result = DatabaseOperations.ExecuteNonSelectQuery(query.UpdateCumulativeVarianceForBillRun, parameters, Context.User,
                    out affectedRowsCount);

            if (result.IsSuccess)
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                                   string.Format("Successfully updated cumulative variance for:{0} budgeted bills.", affectedRowsCount));
            }
     
            return result;
        }

        /// <summary>
        /// Sets the preselection flag column to 'N' on accounts whose flag is 'Y' and which have an
        /// unposted bill in this run and batch. The column name is not a bound parameter:
        /// string.Format places it into the SQL's {0} slots.
        /// </summary>
        Result ResetPreSelectedAccounts()
        {
            ProcessLog.Publish(ProcessLog.BillRunLog, this,
                "Resetting preselected flags...");

            DBParameterCollection parameters = new DBParameterCollection
                                                   {
                                                       new DBParameter("@BillRunKey",
                                                                       Context.ClonedBillRun.BillRunKey, DbType.Int32),
                                                       new DBParameter("@BatchIdentifier", Accounts.LastRecordStart,
                                                                       DbType.Int32),
                                                       new DBParameter("@Posted", "N", DbType.String),
                                                       new DBParameter("@Preselected", "Y", DbType.String)
                                                   };
            int affectedRowsCount;

            // Example: an InterimBill run formats the SQL with PreSelectedForInterimBill, while
            // any other run reaching here, such as a preselected regular run, uses
            // PRESELECTEDFORBILLRUN; on Oracle the column then also appears inside UPPER(...) in
            // the filter.
            string preSelectFlag = Context.ClonedBillRun.RunType == BillRunType.InterimBill ? "PreSelectedForInterimBill" : "PRESELECTEDFORBILLRUN";
            
            Result result = DatabaseOperations.ExecuteNonSelectQuery(string.Format(DefaultQueryService.ResetPreSelectedAccounts, preSelectFlag), parameters, Context.User,
                                                                      out affectedRowsCount);
            if(result.IsSuccess)
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                    "Successfully reset " + affectedRowsCount + " preselected account flag(s).");

            return result;
        }

        /// <summary>
        /// For each bill of each account in the batch, evaluates message formulas against the
        /// cached account proxy and stores a BILLMESSAGES row for each setup whose formula is true:
        /// account-level messages first, which are then expired, then the messages of the bill's
        /// type. IsHalting is checked before each account, each bill and each evaluated setup. An
        /// exception replaces the whole accumulated result with one error Result.
        /// </summary>
        private Result EvaluateAndSaveBillTypeMessages()
        {
            Result result = Result.Success;
            try
            {
                foreach (Account account in Accounts)
                {
                    if (IsHalting) break;
                    foreach (Bill bill in account.Bills)
                    {
                        if (IsHalting) break;
                        //not for deposit bills
                        if (bill.BillKey > 1)
                        {
                            IAccount accountProxy;
                            // The proxy comes from the shared AccountProxyCache keyed by
                            // AccountKey, and the account messages are then fetched with the
                            // proxy's own AccountKey.
                            result += BillGenerationContext.CacheManager.AccountProxyCache.TryGetValue(account.AccountKey,
                                                                                                 out accountProxy);
                            var billTypeMessagesSetupCollection = ServerApplication.NewComponent<IBillTypeMessagesSetupCollection>();
                            result += billTypeMessagesSetupCollection.GetAccountMessages(accountProxy.AccountKey, true);
                            foreach (IBillTypeMessagesSetup billTypeMessagesSetup in billTypeMessagesSetupCollection)
                            {
                                if (IsHalting) break;
                                //evaluate billtypemessages without billtype
                                if (billTypeMessagesSetup.EvaluateBillTypeMessageFormula(accountProxy))
                                {
                                    result += SaveBillMessages(billTypeMessagesSetup.BillTypeMessagesSetupKey,
                                                 bill.BillKey);
                                }
                            }

                            // Every account message loaded above gets ExpireDate set to the
                            // current local time after evaluation, whether or not its formula
                            // matched, and the collection's Update is called once per setup.
                            foreach (IBillTypeMessagesSetup billTypeMessagesSetup in billTypeMessagesSetupCollection)
                            {
                                //expire account message after setting the bill messages
                                billTypeMessagesSetup.ExpireDate = DateTime.Now;
                                result += billTypeMessagesSetupCollection.Update();
                            }
                            // Bill type messages come from bill.BillType.Messages and are
                            // evaluated against the same proxy; they are not expired here.
                            foreach (IBillTypeMessagesSetup billTypeMessagesSetup in bill.BillType.Messages)
                            {
                                if (IsHalting) break;
                                //evaluate billtypemessages with billtype
                                if (billTypeMessagesSetup.EvaluateBillTypeMessageFormula(accountProxy))
                                {
                                    result += SaveBillMessages(billTypeMessagesSetup.BillTypeMessagesSetupKey, 
                                                               bill.BillKey);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result = new Result(0, ResultSeverity.Error, ex);
            }
            return result;
        }

        /// <summary>
        /// Sets POSTEDFLAG to 'Y' and POSTEDTTM to BillGenerateDate on this run and batch's bills
        /// still marked N. Once committed, the batch-scoped linking, insert and reset statements
        /// match none of these bills, so posting the same batch again adds no transactions.
        /// </summary>
        Result UpdateBillPostedFlag()
        {
            ProcessLog.Publish(ProcessLog.BillRunLog, this, "Updating bills for batch " + Accounts.LastRecordStart + " using Posted Date Time: " + Context.ClonedBillRun.BillGenerateDate.ToString("yyyy-MM-dd HH:mm:ss.fff"));

            var parameters = new DBParameterCollection
            {
                new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32),
                new DBParameter("@BatchIdentifier", Accounts.LastRecordStart, DbType.Int32),
                new DBParameter("@PostedDTTM", Context.ClonedBillRun.BillGenerateDate, DbType.DateTime),
                new DBParameter("@Posted", "N", DbType.String)
            };

            int affectedRowsCount;
            Result result = DatabaseOperations.ExecuteNonSelectQuery(DefaultQueryService.UpdateBillPostedFlag, parameters, Context.User,
                                                                      out affectedRowsCount);
            if (result.IsSuccess)
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, this, 
                    "Successfully updated " + affectedRowsCount + " bill posted flag(s).");
            }

            return result;
        }

        Result UpdateAccountCredit()
        {
            ProcessLog.Publish(ProcessLog.BillRunLog, this,
                "Updating Account Credit Flag...");

            DBParameterCollection parameters = new DBParameterCollection
                                                   {
                                                       new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32),
                                                       new DBParameter("@BatchIdentifier", Accounts.LastRecordStart, DbType.Int32),
                                                       new DBParameter("@Credit", "Y", DbType.String)
                                                   };

            int affectedRowsCount;
            Result result = DatabaseOperations.ExecuteNonSelectQuery(DefaultQueryService.UpdateAccountCredit, parameters, Context.User,
                                                                      out affectedRowsCount);
            
            if (result.IsSuccess)
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                    "Successfully updated " + affectedRowsCount + " account credit flag(s).");
            }

            return result;
        }

        /// <summary>
        /// Inserts one BILLMESSAGES row linking a message setup to a bill. When the result code is
        /// 6011 and WasSecondStepPosted is set, the failure is logged to BillingLog and replaced by
        /// Success, so the caller's result and the transaction stay successful; any other failure
        /// is returned unchanged.
        /// </summary>
        private Result SaveBillMessages(int billTypeMessageKey, int billKey)
        {
            DBParameterCollection parameters = new DBParameterCollection
                                               {
                                                   new DBParameter("@BillTypeMessageKey",
                                                                   billTypeMessageKey, DbType.Int32),
                                                   new DBParameter("@BillKey",
                                                                   billKey, DbType.Int32)
                                               };
            int affectedRowsCount;
            Result result = DatabaseOperations.ExecuteNonSelectQuery(DefaultQueryService.InsertBillMessages, parameters, Context.User,
                                                                     out affectedRowsCount);
            if (result.IsSuccess)
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, this,
                    "Successfully saved " + affectedRowsCount + " bill message(s).");
            }
            else if (result.Code == 6011 && Context.ClonedBillRun.WasSecondStepPosted)
            {
                //we bypass this if error is duplicate and its 2nd step posting because the 1st step is posted before
                ProcessLog.Publish(ProcessLog.BillingLog, this,
                    "Existing message already exists for bill "+billKey);
                result = Result.Success;
            }

            return result;
        }

        /// <summary>
        /// Returns the query set for the user's default provider type, creating it once under a
        /// lock with a second ContainsKey check so concurrent tasks do not both add the same key.
        /// The variant is chosen from the bill run's IsSQLServer flag at first use for that type,
        /// and later lookups return the stored instance.
        /// </summary>
        public QueryService DefaultQueryService
        {
            get
            {
                var type = Context.User.UsersDefaultProvider.GetType();
                if (!_service.ContainsKey(type))
                {
                    lock (_service)
                    {
                        if (!_service.ContainsKey(type))
                        {
                            _service.Add(type, Context.ClonedBillRun.IsSQLServer ? (QueryService)new SqlServerQueries() : (QueryService)new OracleQueries());
                        }
                    }
                }
                return _service[type];
            }
        }

        #region Nested type: QueryService

        /// <summary>
        /// Holds the SQL text for one database dialect: subclasses supply the statements whose
        /// syntax differs, while the statements defined here are shared and adapt to the dialect
        /// only through CheckUpperColumn.
        /// </summary>
        public abstract class QueryService
        {
            public abstract string UpdateDepositTransactions { get; }
            public abstract string UpdateAccountTransactions { get; }
            public abstract string InsertSurchargeOrDiscountTransactions { get; }
            public abstract string InsertAccountServiceTransactions { get; }
            public abstract string ResetPreSelectedAccounts { get; }
            /// <summary>
            /// Wraps a column reference for flag comparisons, letting the dialect upper-case the
            /// stored value so it can be compared with the upper-case parameter values such as "N"
            /// and "Y".
            /// </summary>
            public abstract string CheckUpperColumn(string column);
            public string UpdateAccountCredit
            {
                get
                {
                    return @"
UPDATE BILLING.ACCOUNT
SET    CREDFLAG = 'Y'
WHERE  AccountKey IN (SELECT AccountKey
                      FROM   Billing.Bill
                      WHERE  " + CheckUpperColumn("CreditFlag") + @" = @Credit
                             AND BILLRUNKEY = @BillRunKey
                             AND BATCHIDENTIFIER = @BatchIdentifier
                      GROUP  BY AccountKey) 
";
                }
            }
            /// <summary>
            /// Plain insert with no existence check; SaveBillMessages decides which failure results
            /// it tolerates.
            /// </summary>
            public string InsertBillMessages
            {
                get
                {
                    return @"
INSERT INTO BILLING.BILLMESSAGES ( BILLTYPEMESSAGESETUPKEY, BILLKEY) 
VALUES( @BillTypeMessageKey, @BillKey)
";
                }
            }

            /// <summary>
            /// The posted-flag filter limits the update to bills not yet posted, so an already
            /// posted bill keeps its earlier POSTEDTTM.
            /// </summary>
            public string UpdateBillPostedFlag
            {
                get
                {
                    return @"
UPDATE BILLING.BILL
SET    POSTEDFLAG = 'Y',
       POSTEDTTM = @PostedDTTM
WHERE  BILLING.BILL.BillRunKey = @BillRunKey
       AND BILLING.BILL.BatchIdentifier = @BatchIdentifier
       AND " + CheckUpperColumn("BILLING.BILL.POSTEDFLAG") + @" = @Posted
";
                }
            }

            /// <summary>
            /// Returns DISTINCT line item keys, so an item with several matching transactions is
            /// validated once; the bill run and batch conditions sit in the join to BILLING.BILL,
            /// and only transactions with TRANAMT above 0 whose ACCOUNTKEY differs from the fee's
            /// BILLACCTKEY are kept.
            /// </summary>
            public string CDRTransferredFeeLineItemsQuery
            {
                get
                {
                    return @"
		        SELECT 
			        DISTINCT T.LINEITEMKEY 
		        FROM 
			        BILLING.BILL B INNER JOIN BILLING.LINEITEM LI ON B.BILLKEY =LI.BILLKEY AND B.BILLRUNKEY=@BILLRUNKEY AND B.batchidentifier = @BATCHIDENTIFIER
			        INNER JOIN BILLING.ACCTTRAN T ON T.LINEITEMKEY =LI.LINEITEMKEY
			        INNER JOIN  CDR.APFEE FEE ON FEE.APFEEKEY =T.APPFEEKEY
			        WHERE FEE.BILLACCTKEY != T.ACCOUNTKEY AND T.TRANAMT > 0 
                    ";
                }
            }
        }

        #endregion

        #region Nested type: OracleQueries

        /// <summary>
        /// Oracle dialect: flag columns are compared through UPPER, updates use correlated
        /// subqueries with a matching EXISTS filter, and new ACCTTRAN rows take TRANNO from a
        /// sequence.
        /// </summary>
        public class OracleQueries : QueryService
        {
            /// <summary>
            /// Example: CheckUpperColumn("BILLING.BILL.POSTEDFLAG") yields
            /// UPPER(BILLING.BILL.POSTEDFLAG).
            /// </summary>
            public override string CheckUpperColumn(string column)
            {
                return @"UPPER(" + column + @")";
            }

            /// <summary>
            /// The SET subquery and the WHERE EXISTS repeat the same joins, correlated on
            /// deptranno; the EXISTS limits the update to rows with a match, since an Oracle scalar
            /// subquery that returns no row would set lineitemkey to NULL on every other deposit
            /// transaction.
            /// </summary>
            public override string UpdateDepositTransactions
            {
                get
                {
                    return @"
UPDATE billing.deptran att
SET    ( att.lineitemkey ) = (SELECT accountactivity.lineitemkey
                              FROM   billing.accountactivity
                                     INNER JOIN billing.bill
                                       ON accountactivity.billkey = bill.billkey
                                          AND bill.accountkey = accountactivity.accountkey
                                          AND UPPER(bill.postedflag) = @Posted
                                          AND bill.billrunkey = @BillRunKey
                                          AND bill.batchidentifier = @BatchIdentifier
                                     INNER JOIN billing.deptran
                                       ON deptran.accountkey = accountactivity.accountkey
                                          AND ( ( deptran.depositchargekey = accountactivity.depositchargekey
                                                  AND deptran.depositchargekey > 1 )
                                                 OR ( deptran.depositadjustmentkey = accountactivity.depositadjustmentkey
                                                      AND deptran.depositadjustmentkey > 1 )
                                                 OR ( deptran.appfeekey = accountactivity.appfeekey
                                                      AND deptran.appfeekey > 1 ) )
                                          AND deptran.lineitemkey = 1
                              WHERE  deptran.deptranno = att.deptranno)
WHERE EXISTS (SELECT 1
               FROM   billing.accountactivity
                      INNER JOIN billing.bill
                        ON accountactivity.billkey = bill.billkey
                           AND bill.accountkey = accountactivity.accountkey
                           AND UPPER(bill.postedflag) = @Posted
                           AND bill.billrunkey = @BillRunKey
                           AND bill.batchidentifier = @BatchIdentifier
                      INNER JOIN billing.deptran
                        ON deptran.accountkey = accountactivity.accountkey
                           AND ( ( deptran.depositchargekey = accountactivity.depositchargekey
                                   AND deptran.depositchargekey > 1 )
                                  OR ( deptran.depositadjustmentkey = accountactivity.depositadjustmentkey
                                       AND deptran.depositadjustmentkey > 1 )
                                  OR ( deptran.appfeekey = accountactivity.appfeekey
                                       AND deptran.appfeekey > 1 ) )
                           AND deptran.lineitemkey = 1
               WHERE deptran.deptranno = att.deptranno)
";
                }
            }

            /// <summary>
            /// Uses correlated subqueries instead of a join, so the three match rules (adjustment
            /// key with appfeekey 1, one-off charge key, app fee key) become three UNION ALL
            /// branches, repeated in the SET subquery and in the EXISTS filter; a change to one
            /// rule belongs in both places and in the SqlServerQueries version.
            /// </summary>
            public override string UpdateAccountTransactions
            {
                get
                {
                    return @"
UPDATE billing.accttran att
SET    ( att.lineitemkey ) = (SELECT accountactivity.lineitemkey
                              FROM   billing.accountactivity
                                     INNER JOIN billing.bill bill
                                       ON accountactivity.billkey = bill.billkey
                                          AND bill.accountkey = accountactivity.accountkey
                                          AND UPPER (bill.postedflag) = @Posted
                                          AND bill.billrunkey = @BillRunKey
                                          AND bill.batchidentifier = @BatchIdentifier
                                     INNER JOIN billing.accttran
                                       ON accttran.accountkey = accountactivity.accountkey
                                          AND accttran.adjustmentkey = accountactivity.adjustmentkey
                                          AND accttran.adjustmentkey > 1 and accttran.appfeekey = 1
                                          AND accttran.lineitemkey = 1
									 WHERE  accttran.tranno = att.tranno
                              UNION ALL
                              SELECT accountactivity.lineitemkey
                              FROM   billing.accountactivity
                                     INNER JOIN billing.bill bill
                                       ON accountactivity.billkey = bill.billkey
                                          AND bill.accountkey = accountactivity.accountkey
                                          AND UPPER (bill.postedflag) = @Posted
                                          AND bill.billrunkey = @BillRunKey
                                          AND bill.batchidentifier = @BatchIdentifier
                                     INNER JOIN billing.accttran
                                       ON accttran.accountkey = accountactivity.accountkey
                                          AND accttran.oneoffchargekey = accountactivity.oneoffchargekey
                                          AND accttran.oneoffchargekey > 1
                                          AND accttran.lineitemkey = 1
									 WHERE  accttran.tranno = att.tranno
                              UNION ALL
                              SELECT accountactivity.lineitemkey
                              FROM   billing.accountactivity
                                     INNER JOIN billing.bill bill
                                       ON accountactivity.billkey = bill.billkey
                                          AND bill.accountkey = accountactivity.accountkey
                                          AND UPPER (bill.postedflag) = @Posted
                                          AND bill.billrunkey = @BillRunKey
                                          AND bill.batchidentifier = @BatchIdentifier
                                     INNER JOIN billing.accttran
                                       ON accttran.accountkey = accountactivity.accountkey
                                          AND accttran.appfeekey = accountactivity.appfeekey
                                          AND accttran.appfeekey > 1
                                          AND accttran.lineitemkey = 1
									 WHERE  accttran.tranno = att.tranno)
WHERE  EXISTS (SELECT 1
               FROM   billing.accountactivity
                      INNER JOIN billing.bill bill
                        ON accountactivity.billkey = bill.billkey
                           AND bill.accountkey = accountactivity.accountkey
                           AND UPPER (bill.postedflag) = @Posted
                           AND bill.billrunkey = @BillRunKey
                           AND bill.batchidentifier = @BatchIdentifier
                      INNER JOIN billing.accttran
                        ON accttran.accountkey = accountactivity.accountkey
                           AND accttran.adjustmentkey = accountactivity.adjustmentkey
                           AND accttran.adjustmentkey > 1 and accttran.appfeekey = 1
                           AND accttran.lineitemkey = 1
					  WHERE  accttran.tranno = att.tranno
               UNION ALL
               SELECT 1
               FROM   billing.accountactivity
                      INNER JOIN billing.bill bill
                        ON accountactivity.billkey = bill.billkey
                           AND bill.accountkey = accountactivity.accountkey
                           AND UPPER (bill.postedflag) = @Posted
                           AND bill.billrunkey = @BillRunKey
                           AND bill.batchidentifier = @BatchIdentifier
                      INNER JOIN billing.accttran
                        ON accttran.accountkey = accountactivity.accountkey
                           AND accttran.oneoffchargekey = accountactivity.oneoffchargekey
                           AND accttran.oneoffchargekey > 1
                           AND accttran.lineitemkey = 1
					  WHERE  accttran.tranno = att.tranno
               UNION ALL
               SELECT 1
               FROM   billing.accountactivity
                      INNER JOIN billing.bill bill
                        ON accountactivity.billkey = bill.billkey
                           AND bill.accountkey = accountactivity.accountkey
                           AND UPPER (bill.postedflag) = @Posted
                           AND bill.billrunkey = @BillRunKey
                           AND bill.batchidentifier = @BatchIdentifier
                      INNER JOIN billing.accttran
                        ON accttran.accountkey = accountactivity.accountkey
                           AND accttran.appfeekey = accountactivity.appfeekey
                           AND accttran.appfeekey > 1
                           AND accttran.lineitemkey = 1
					  WHERE  accttran.tranno = att.tranno)";
                }
            }

            /// <summary>
            /// Copies each qualifying line item into ACCTTRAN: its setup must be on the bill's bill
            /// type, carry the requested OneOffOptionIndicator and have at least one
            /// BILLTYPELINEITEM child, and items whose setup is any bill type's
            /// DiscountPenaltyLISUKey are left out. REFTRANNO and ADJUSTMENTKEY are written as 1,
            /// TRANNO from Billing.ZEQ_Accttran.NEXTVAL.
            /// </summary>
            public override string InsertSurchargeOrDiscountTransactions
            {
                get
                {
                    return @"
INSERT INTO BILLING.ACCTTRAN
            (TRANNO,
             LINEITEMKEY,
             REFTRANNO,
             TRANAMT,
             TRANSACTIONTYPE,
             TRANSACTIONDESIGNATOR,
             ACCOUNTKEY,
             ADJUSTMENTKEY,
             TRANBY,
             TRANDATE,
             ADDBY)
SELECT Billing.ZEQ_Accttran.NEXTVAL,
       LineItem.LineItemKey,
       1,
       LineItem.LineItemAmt,
       @TypeCharge,
       @TypePrincipal,
       Bill.AccountKey,
       1,
       @EmployeeId,
       @TransactionDateTime,
       @UserName
FROM   BILLING.BILL Bill
       INNER JOIN BILLING.LineItem LineItem
         ON Bill.BillKey = LineItem.BillKey
       INNER JOIN BILLING.BILLTYPELINEITEMSETUP BillTypeLineItemSetup
         ON BillTypeLineItemSetup.LINEITEMSETUPKEY = LineItem.LineItemSetupKey
            AND BillTypeLineItemSetup.BILLTYPEKEY = Bill.BillTypeKey
       INNER JOIN Billing.LineItemSetup LineItemSetup
         ON LineItemSetup.LineItemSetupKey = LineItem.LineItemSetupKey
            AND LineItemSetup.OneOffOptionIndicator = @OneOffOption
WHERE  Bill.BillRunKey = @BillRunKey
       AND UPPER(Bill.POSTEDFLAG) = @Posted
       AND Bill.BatchIdentifier = @BatchIdentifier 
	   AND EXISTS( SELECT 1 FROM BILLING.BILLTYPELINEITEM WHERE PARENTKEY=BillTypeLineItemSetup.BILLTYPELINEITEMSETUPKEY)
       AND NOT EXISTS (
          SELECT LineItemKey FROM Billing.LineItem LI INNER JOIN Billing.BillType BT ON BT.DiscountPenaltyLISUKey = LI.LineItemSetupKey
          WHERE LI.LineItemKey = LineItem.LineItemKey 
          GROUP BY LineItemKey
       )
";
                }
            }

            /// <summary>
            /// Same column list and sequence as the surcharge insert, but every line item with
            /// AccountServiceKey above 1 on the batch's unposted bills qualifies, with no setup
            /// joins.
            /// </summary>
            public override string InsertAccountServiceTransactions
            {
                get
                {
                    return @"
INSERT INTO BILLING.ACCTTRAN
            (TRANNO,
             LINEITEMKEY,
             REFTRANNO,
             TRANAMT,
             TRANSACTIONTYPE,
             TRANSACTIONDESIGNATOR,
             ACCOUNTKEY,
             ADJUSTMENTKEY,
             TRANBY,
             TRANDATE,
             ADDBY)
SELECT Billing.ZEQ_Accttran.NEXTVAL,
       LineItem.LineItemKey,
       1,
       LineItem.LineItemAmt,
       @TypeCharge,
       @TypePrincipal,
       Bill.AccountKey,
       1,
       @EmployeeId,
       @TransactionDateTime,
       @UserName
FROM   BILLING.BILL Bill
       INNER JOIN BILLING.LineItem LineItem
         ON Bill.BillKey = LineItem.BillKey
            AND LineItem.AccountServiceKey > 1
WHERE  Bill.BillRunKey = @BillRunKey
       AND UPPER(Bill.POSTEDFLAG) = @Posted
       AND Bill.BatchIdentifier = @BatchIdentifier 
";
                }
            }

            /// <summary>
            /// {0} appears twice and is filled by ResetPreSelectedAccounts with the flag column
            /// name; the IN subquery picks accounts of this run and batch that have an unposted
            /// bill and a 'Y' flag.
            /// </summary>
            public override string ResetPreSelectedAccounts
            {
                get
                {
                    return @"
UPDATE Billing.Account
SET    {0} = 'N'
WHERE  AccountKey IN (SELECT Account.AccountKey
                      FROM   BILLING.ACCOUNT Account
                             INNER JOIN Billing.BILL Bill
                               ON Bill.AccountKey = Account.AccountKey
                                  AND UPPER(Bill.PostedFlag) = @Posted
                                  AND BILL.BillRunKey = @BillRunKey
                                  AND Bill.BatchIdentifier = @BatchIdentifier
                      WHERE  UPPER(Account.{0}) = @Preselected) 

";
                }
            }
        }

        #endregion

        #region Nested type: SqlServerQueries

        /// <summary>
        /// SQL Server dialect: flag columns are compared as stored, updates join through UPDATE ...
        /// FROM, and inserts leave TRANNO out of the column list.
        /// </summary>
        public class SqlServerQueries : QueryService
        {
            /// <summary>
            /// Returns the column unchanged, so "CreditFlag" stays CreditFlag inside
            /// UpdateAccountCredit.
            /// </summary>
            public override string CheckUpperColumn(string column)
            {
                return column;
            }

            /// <summary>
            /// Joins account activity, bill and deposit transaction once and updates the
            /// Billing.DEPTRAN rows reached by the join, with the same three key rules and
            /// lineitemkey = 1 filter as the Oracle version.
            /// </summary>
            public override string UpdateDepositTransactions
            {
                get
                {
                    return @"
UPDATE Billing.DEPTRAN
SET    Billing.DEPTRAN.LineItemKey = accountactivity.LineItemKey
FROM   BILLING.ACCOUNTACTIVITY accountactivity
       INNER JOIN billing.bill bill
         ON accountactivity.billkey = bill.billkey
            AND bill.accountkey = accountactivity.accountkey
            AND bill.postedflag = @Posted
            AND bill.billrunkey = @BillRunKey
            AND bill.batchidentifier = @BatchIdentifier
       INNER JOIN billing.deptran deptran
         ON deptran.accountkey = accountactivity.accountkey
            AND ( ( deptran.depositchargekey = accountactivity.depositchargekey
                    AND deptran.depositchargekey > 1 )
                   OR ( deptran.depositadjustmentkey = accountactivity.depositadjustmentkey
                        AND deptran.depositadjustmentkey > 1 )
                   OR ( deptran.appfeekey = accountactivity.appfeekey
                        AND deptran.appfeekey > 1 ) )
            AND deptran.lineitemkey = 1 
";
                }
            }

            /// <summary>
            /// Folds the three Oracle UNION ALL branches into one OR condition on the ACCTTRAN
            /// join; a transaction that meets none of the rules is not touched.
            /// </summary>
            public override string UpdateAccountTransactions
            {
                get
                {
                    return @"
UPDATE Billing.ACCTTRAN SET Billing.ACCTTRAN.LineItemKey = ACCOUNTACTIVITY.LineItemKey
FROM   BILLING.ACCOUNTACTIVITY accountactivity
       INNER JOIN BILLING.BILL bill
         ON accountactivity.billkey = bill.billkey
          AND bill.accountkey = accountactivity.accountkey
          AND bill.postedflag = @Posted
          AND bill.billrunkey = @BillRunKey
          AND bill.batchidentifier = @BatchIdentifier
       INNER JOIN BILLING.ACCTTRAN accttran
         ON accttran.accountkey = accountactivity.accountkey
         AND ( ( accttran.adjustmentkey = accountactivity.adjustmentkey
                                                  AND accttran.adjustmentkey > 1 and accttran.appfeekey = 1)
                                                 OR ( accttran.oneoffchargekey = accountactivity.oneoffchargekey
                                                      AND accttran.oneoffchargekey > 1 )
                                                 OR ( accttran.appfeekey = accountactivity.appfeekey
                                                      AND accttran.appfeekey > 1 ) )
                                          AND accttran.lineitemkey = 1
";
                }
            }

            /// <summary>
            /// Same selection and values as the Oracle statement, with TRANNO omitted and
            /// POSTEDFLAG compared without UPPER.
            /// </summary>
            public override string InsertSurchargeOrDiscountTransactions
            {
                get
                {
                    return @"
INSERT INTO BILLING.ACCTTRAN
            (LINEITEMKEY,
             REFTRANNO,
             TRANAMT,
             TRANSACTIONTYPE,
             TRANSACTIONDESIGNATOR,
             ACCOUNTKEY,
             ADJUSTMENTKEY,
             TRANBY,
             TRANDATE,
             ADDBY)
SELECT LineItem.LineItemKey,
       1,
       LineItem.LineItemAmt,
       @TypeCharge,
       @TypePrincipal,
       Bill.AccountKey,
       1,
       @EmployeeId,
       @TransactionDateTime,
       @UserName
FROM   BILLING.BILL Bill
       INNER JOIN BILLING.LineItem LineItem
         ON Bill.BillKey = LineItem.BillKey
       INNER JOIN BILLING.BILLTYPELINEITEMSETUP BillTypeLineItemSetup
         ON BillTypeLineItemSetup.LINEITEMSETUPKEY = LineItem.LineItemSetupKey
            AND BillTypeLineItemSetup.BILLTYPEKEY = Bill.BillTypeKey
       INNER JOIN Billing.LineItemSetup LineItemSetup
         ON LineItemSetup.LineItemSetupKey = LineItem.LineItemSetupKey
            AND LineItemSetup.OneOffOptionIndicator = @OneOffOption
WHERE  Bill.BillRunKey = @BillRunKey
       AND Bill.POSTEDFLAG = @Posted
       AND Bill.BatchIdentifier = @BatchIdentifier 
	   AND EXISTS( SELECT 1 FROM BILLING.BILLTYPELINEITEM WHERE PARENTKEY=BillTypeLineItemSetup.BILLTYPELINEITEMSETUPKEY)
       AND NOT EXISTS (
          SELECT LineItemKey FROM Billing.LineItem LI INNER JOIN Billing.BillType BT ON BT.DiscountPenaltyLISUKey = LI.LineItemSetupKey
          WHERE LI.LineItemKey = LineItem.LineItemKey 
          GROUP BY LineItemKey
       )
";
                }
            }

            /// <summary>
            /// Same as the Oracle service insert, with TRANNO omitted and POSTEDFLAG compared as
            /// stored.
            /// </summary>
            public override string InsertAccountServiceTransactions
            {
                get
                {
                    return @"
INSERT INTO BILLING.ACCTTRAN
            (LINEITEMKEY,
             REFTRANNO,
             TRANAMT,
             TRANSACTIONTYPE,
             TRANSACTIONDESIGNATOR,
             ACCOUNTKEY,
             ADJUSTMENTKEY,
             TRANBY,
             TRANDATE,
             ADDBY)
SELECT LineItem.LineItemKey,
       1,
       LineItem.LineItemAmt,
       @TypeCharge,
       @TypePrincipal,
       Bill.AccountKey,
       1,
       @EmployeeId,
       @TransactionDateTime,
       @UserName
FROM   BILLING.BILL Bill
       INNER JOIN BILLING.LineItem LineItem
         ON Bill.BillKey = LineItem.BillKey
            AND LineItem.AccountServiceKey > 1
WHERE  Bill.BillRunKey = @BillRunKey
       AND Bill.POSTEDFLAG = @Posted
       AND Bill.BatchIdentifier = @BatchIdentifier 
";
                }
            }

            /// <summary>
            /// Updates through a join on BILLING.ACCOUNT instead of an IN subquery; {0} appears in
            /// SET and again in the flag filter, both filled by string.Format in
            /// ResetPreSelectedAccounts.
            /// </summary>
            public override string ResetPreSelectedAccounts
            {
                get
                {
                    return @"
UPDATE BILLING.Account
SET    {0} = 'N'
FROM   BILLING.ACCOUNT Account
       INNER JOIN Billing.BILL Bill
         ON Bill.AccountKey = Account.AccountKey
WHERE  BILL.BillRunKey = @BillRunKey
       AND Bill.BatchIdentifier = @BatchIdentifier
       AND Bill.PostedFlag = @Posted
       AND Account.{0} = @Preselected
";
                }
            }
        }

        #endregion
    }
}
