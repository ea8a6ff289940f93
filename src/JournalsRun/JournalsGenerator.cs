using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Welririx.Billing.BatchProcesses.JournalsRun.States;
using Welririx.Billing.BatchProcesses.JournalsRun.Tasks;
using Welririx.Billing.BatchProcesses.TransactionsRun.Lib;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchManager;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchManager.Generation;
using Welririx.Core.BatchManager.Generation.States;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Data.StmtHandler.SqlBuilder;
using Welririx.Resources;

namespace Welririx.Billing.BatchProcesses.JournalsRun
{
    /// <summary>
    /// Journal generator
    /// </summary>
    public class JournalsGenerator : WelririxGenerator<JournalsContext>
    {
        private readonly IJournalRun _journalRun;
        private readonly object _sync = new object();

        private PagerService _pagerService;
        private int _accountTranJournalCount = 0;
        private int _depTranJournalCount = 0;

        // array of JournalSetups where row,[0] is DesignatorCode, [1] is TransactionTypeCode and [2] is CreditBudget/[3]DebitBudget 
        // formulas
        private object[,] _journalSetups;

        /// <summary>
        /// Initializes a new instance of the <see cref="JournalsGenerator"/> class.
        /// </summary>
        /// <param name="journalRun">journalRun object.</param>
        /// <param name="numberOfWorkers">number of works.</param>
        public JournalsGenerator(IJournalRun journalRun, short numberOfWorkers)
            : base(numberOfWorkers)
        {
            if (journalRun == null)
            {
                throw new ArgumentNullException("journalRun", "A valid Journal component must be provided for the generation process");
            }

            _journalRun = journalRun;

            // This forces the batch to run with its own database connections and cloned components/components
            ((IComponent) _journalRun).BatchFlags |= ComponentBatchFlags.Clone;

            // Everything below calls GetAccessUser, whose RequiresCloning check depends on the
            // Clone flag added above, so the flag must be set first.
            State = GetDefaultState();
            TransactionManager = new TransactionManager();
            // With cloning, each service gets its own access user built on a cloned provider, so
            // it does not share the journal run's connection.
            FiscalService = new FiscalService(GetAccessUser());
            BudgetNumberService = new BudgetNumberService(GetAccessUser());

            // JournalSetups is read below, and GetJournalSetups reads DefaultContext, so a context
            // without the setups is assigned first; the one below replaces it.
            DefaultContext = new JournalsContext(((IComponent)_journalRun).UserInfo, _journalRun, null, null, FiscalService, BudgetNumberService, TransactionManager);
            DefaultContext = new JournalsContext(
                ((IComponent)_journalRun).UserInfo,
                _journalRun,
                null,
                JournalSetups, // is loaded lazily when this property is accessed, via GetJournalSetups
                FiscalService,
                BudgetNumberService,
                TransactionManager);
        }

        /// <summary>
        /// Get the reference to the Journal being used for the journal run process.
        /// </summary>
        public IJournalRun JournalRun
        {
            get { return _journalRun; }
        }

        /// <summary>
        /// JournalSetups. This property ensures that the journal setups are loaded the FIRST time they're requested.
        /// </summary>
        public object[,] JournalSetups
        {
            get
            {
                // An empty array is treated like null, so a load that found no rows is retried on
                // every access.
                if (_journalSetups == null || _journalSetups.Length == 0)
                {
                    GetJournalSetups(DefaultContext.User);
                }
                return _journalSetups;
            }
        }

        /// <summary>
        /// Gets the fiscal service.
        /// </summary>
        /// <value>The fiscal service.</value>
        public IFiscalService FiscalService { get; private set; }

        /// <summary>
        /// Gets the budget number service.
        /// </summary>
        /// <value>The budget number service.</value>
        public IBudgetNumberService BudgetNumberService { get; private set; }

        /// <summary>
        /// Gets the Transaction Manager for the journals process.
        /// </summary>
        /// <value>The transaction manager.</value>
        public TransactionManager TransactionManager { get; private set; }

        /// <summary>
        /// Gets the tasks to enqueue, attaching the next batch of transactions to each task.
        /// </summary>
        /// <param name="stage">stage.</param>
        /// <returns>A list of context tasks.</returns>
        protected override List<IBatchTask> GetTasksToEnqueue(GeneratorStage stage)
        {
            // Once any invocation has failed, no new batches are fetched, and the run drains the
            // tasks already queued.
            if (LastInvocationResult.HasFailed)
            {
                return null;           // If theres an error dont queue more tasks.
            }

            List<IBatchTask> tasks = GetTasksFromRunState(stage);

            if (tasks == null)
            {
                return null;
            }

            var tasksWithContexts = new List<IBatchTask>();
            foreach (IBatchTask task in tasks)
            {
                var contextTask = task as WelririxContextTask;
                if (contextTask == null || contextTask.Context != null)
                {
                    continue;
                }
                // One batch is fetched per task, so a run of N tasks can pull up to N batches from
                // the TransactionManager in one call.
                if (TransactionManager.PhaseStatus != JournalRunPhaseStatus.NoMoreTransactions)
                {
                    DataTable trans = GetTransactions();

                    // if more transactions found then create context with new batch of transactions and attach it to next availble task
                    if (trans != null && trans.Rows.Count > 0)
                    {
                        // Create new context JournalsContext with Flags referencing to next processing phase
                        var newContext = CreateContext();
                        newContext.Transactions = trans;
                        contextTask.Context = newContext;
                        tasksWithContexts.Add(task);
                        continue;
                    }
                }

                // No more transactions were found, so stop and keep the tasks already given
                // contexts earlier in this loop.
                break;
            }

            // Return the tasks given contexts to the framework to enqueue them as soon as they are available
            return tasksWithContexts.Count > 0 ? tasksWithContexts : null;
        }

        /// <summary>
        /// Runs every builder in one provider transaction opened on the first builder's provider,
        /// committing only if all succeed; an empty list does nothing and returns Success.
        /// </summary>
        private Result ExecuteBuilders(long batchId, IEnumerable<TableInfoSqlBuilder> builders)
        {
            Result result = Result.Success;
            int buildersCount = builders.Count();

            ProcessLog.Publish(this, String.Concat("Executing ", buildersCount, " builder(s)"));

            // builders is enumerated several times, so the caller should pass a materialised list.
            if (builders.Count() > 0)
            {
                // Begin a transaction for the full batch execution of builders in a single transaction.
                result += builders.First().Provider.BeginTransaction("JournalsGenerator.Execute");
                if (result.IsSuccess)
                {
                    for (int i = 0; i < buildersCount; i++)
                    {
                        int buildersProcessed = i + 1;
                        int recordsAffected = 0;
                        string descriptionText = String.Concat(" builder execution for batch ",
                                                                    batchId, " (",
                                                                    buildersProcessed, " of ",
                                                                    buildersCount, ")");
                        TableInfoSqlBuilder builder = builders.ElementAt(i);
                        
                        ProcessLog.Publish(this, "Beginning " + descriptionText);

                        // Execute the all builders without autocommit as whole must succeed otherwise we rollback.
                        result += builder.Execute(false, ref recordsAffected);

                        // Values are cleared right after execution, whether it succeeded or not,
                        // so a builder cannot be executed again with the same values.
                        builder.ClearValues();

                        ProcessLog.Publish(this, "Completed " + descriptionText);
                        if (result.HasFailed)
                        {
                            break;
                        }

                    }
                }

                // Reached even if BeginTransaction failed, in which case a rollback is attempted
                // on a transaction that was never opened.
                if (result.HasFailed)
                {
                    result += builders.First().Provider.Rollback("JournalsGenerator.Execute");
                }
                else
                {
                    result += builders.First().Provider.Commit("JournalsGenerator.Execute");
                }
            }

            return result;
        }

        /// <summary>
        /// Handles a completed task, saving the journals it created and marking their transactions.
        /// </summary>
        /// <param name="source">source.</param>
        /// <param name="e">BatchTask Args.</param>
        protected override void OnAfterTaskInvoked(object source, WorkerEventArgs e)
        {
            var createJournalsTask = e.Task as CreateJournalsTask;
            if (createJournalsTask != null)
            {
                if (createJournalsTask.Context.ClonedJournal.ProcessedWithException ||
                    createJournalsTask.LastInvocationResult.HasFailed)
                {
                    // Either the clone's exception flag or the task's failure marks the run.
                    _journalRun.ProcessedWithException = true;
                    _journalRun.Update().Assert();
                }
                else if (createJournalsTask.Journals.Count > 0)
                {
                    // One single batch of either AccountTransactionJournals or DepositTransactionJournals from the journals task
                    IEnumerable<IJournal> journals = createJournalsTask.Journals.Cast<IJournal>();
                    
                    int journalsCount = journals.Count();
                    
                    if (journalsCount > 0)
                    {
                        // Used only as the batch id in log messages; for example, journals for
                        // transactions 101, 105 and 103 are logged as batch 105.
                        long maxTransactionNumber = journals.Max(x => x.TransactionNumber);

                        var builders = new List<ITableInfoSqlBuilder>(2);
                        IUpdateSqlBuilder transactionsBuilder = CreateTransactionBuilderForJournal(journals,
                                                                                                    createJournalsTask.
                                                                                                        Context);

                        // The journal inserts and the NEEDSJOURNAL reset share one transaction, so
                        // a transaction is never marked done unless its journals were saved.
                        builders.Add(createJournalsTask.Context.Builder);
                        builders.Add(transactionsBuilder);

                        Result executionResult = ExecuteBuilders(maxTransactionNumber, builders.Cast<TableInfoSqlBuilder>());
                        if (executionResult.HasFailed)
                        {
                            _journalRun.ProcessedWithException = true;
                            executionResult += _journalRun.Update();

                            // Assert turns the failure into an exception on the worker thread once
                            // the run has been flagged.
                            executionResult.Assert();
                        }
                        else
                        {
                            //Which type of transactions being processed
                            IJournal journal = journals.First();
                            switch (journal.Origin)
                            {
                                case JournalOrigin.AccountTransaction:
                                    // Interlocked is needed because several workers finish tasks
                                    // at the same time and update these counters concurrently.
                                    Interlocked.Add(ref _accountTranJournalCount, journals.Count());
                                    break;

                                case JournalOrigin.DepositTransaction:
                                    Interlocked.Add(ref _depTranJournalCount, journals.Count());
                                    break;

                                default:
                                    throw new NotSupportedException("Origin '" + journal.Origin + "' is not supported");
                            }
                        }
                    }
                }
            }

            base.OnAfterTaskInvoked(source, e);
        }

        /// <summary>
        /// Creates a builder for the transactions.
        /// </summary>
        /// <param name="journals">The journals.</param>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        private static IUpdateSqlBuilder CreateTransactionBuilderForJournal(IEnumerable<IJournal> journals, JournalsContext context)
        {
            IJournal journal = journals.First();
            IUpdateSqlBuilder builder;
            switch (journal.Origin)
            {
                case JournalOrigin.AccountTransaction:
                    builder = context.User.UsersDefaultProvider.SqlBuilder.CreateUpdateBuilder<IAccountTransaction>();
                    foreach (IJournal j in journals)
                    {
                        // Setting NEEDSJOURNAL to null is what stops GetNextTransactionBatch from
                        // selecting these transactions again.
                        builder.SetLiteralValueFor("NEEDSJOURNAL", "null");
                        // Each call adds one key value to the WHERE clause, so the single update
                        // covers every transaction in the batch.
                        builder.Where.SetValueFor("TRANNO", j.TransactionNumber, typeof(long), false);
                    }
                    break;

                case JournalOrigin.DepositTransaction:
                    builder = context.User.UsersDefaultProvider.SqlBuilder.CreateUpdateBuilder<IDepositTransaction>();
                    foreach (IJournal j in journals)
                    {
                        builder.SetLiteralValueFor("NEEDSJOURNAL", "null");
                        builder.Where.SetValueFor("DEPTRANNO", j.TransactionNumber, typeof(long), false);
                    }
                    break;

                default:
                    throw new NotSupportedException("Origin '" + journal.Origin + "' is not supported");
            }

            return builder;
        }

        private IAccessUser GetAccessUser()
        {
            // When cloning is required, a fresh access user is built on a cloned provider so this
            // work runs on separate connections from the caller's.
            if (RequiresCloning)
            {
                return WelririxUtilities.CreateAccessUser((CDBProvider) ((IComponent) _journalRun).UserInfo.UsersDefaultProvider.Clone(),
                                                        ((IComponent) _journalRun).UserInfo.UserName);
            }

            return ((IComponent) _journalRun).UserInfo;
        }

        /// <summary>
        /// Starts the generation.
        /// </summary>
        public override void Generate()
        {
            try
            {
                ProcessLog.Publish(ToString(), "__________________________________________________________________________________________________________");
                ProcessLog.Publish(ToString(), " Journal Run process started for Journal Key " + _journalRun.JournalRunKey + " at: " + _journalRun.InitiatedDateTime);
                ProcessLog.Publish(ToString(), "Starting pools for the process...");
                base.Generate();
                ProcessLog.Publish(ToString(), "Journal Run process finished.");
            }
            catch (Exception e)
            {
                // Any failure is rethrown as a fatal ResultException; the finally block still
                // records statistics first.
                throw new ResultException(new Result(0, ResultSeverity.Fatality, e));
            }
            finally
            {
                // Update Statistics in JournalRun object 
                UpdateStatistics();
                // Clears the batch flags, including Clone, on the shared user once the run ends.
                DefaultContext.User.BatchFlags = ComponentBatchFlags.None;
            }
        }

        /// <summary>
        /// update journal run statistics
        /// </summary>
        private void UpdateStatistics()
        {
            // Reloads first so the update below works from current stored values, such as
            // StartOfRunDateTime, instead of this instance's copies.
            _journalRun.Load().Assert();
            //StartOfRunDateTime is never updated by the JournalRun Process, so no need to calculate time difference in minutes. 
            _journalRun.NumberOfATProcessed = _accountTranJournalCount;
            _journalRun.NumberOfDTProcessed = _depTranJournalCount;
            _journalRun.EndOfRunDateTime = DateTime.Now;
            _journalRun.IsProcessing = "N";

            // Skipped when the end time is before the start time. If both are equal, TotalMinutes
            // is 0 and the double division yields infinity or NaN; for example, 300 transactions
            // over 2.5 minutes give 120.
            if (DateTime.Compare(_journalRun.EndOfRunDateTime, _journalRun.StartOfRunDateTime) != -1)
                _journalRun.AverageTransactionsPerMinute = (_journalRun.NumberOfATProcessed + _journalRun.NumberOfDTProcessed) /
                                                          _journalRun.EndOfRunDateTime.Subtract(_journalRun.StartOfRunDateTime).TotalMinutes;

            _journalRun.Update().Assert();
        }

        /// <summary>
        /// Gets the default state of the process.
        /// </summary>
        /// <returns>A RunState object for the default generation process state.</returns>
        private RunState GetDefaultState()
        {
            RunState state = new JournalsRunState(_journalRun);
            return state;
        }

        /// <summary>
        /// Gets the transactions.
        /// </summary>
        /// <returns></returns>
        private DataTable GetTransactions()
        {
            return TransactionManager.GetNextTransactionBatch(_journalRun);
        }

        /// <summary>
        /// Load JournalSetup recordset into object array indexed on DesignatorCode and TransactionTypeCode
        /// </summary>
        /// <param name="user"></param>
        private void GetJournalSetups(IAccessUser user)
        {
            Result result = Result.Success;

            IJournalSetupCollection journalSetups = ServerApplication.NewReadOnlyComponent<IJournalSetupCollection>(user);

            if (journalSetups != null)
            {
                // Zero turns paging off so that all setups are loaded in one read.
                journalSetups.MaxRecords = 0; //no paging support here
                result = journalSetups.Load();

                if (result.IsSuccess && !result.IsNoDataFound)
                {
                    // Row layout: [0] designator code, [1] transaction type code, [2] credit
                    // formula, [3] debit formula.
                    _journalSetups = new object[journalSetups.Count, 4];

                    for (int i = 0; i < journalSetups.Count; i++)
                    {
                        var journalSetup = (IJournalSetup)journalSetups[i];

                        _journalSetups[i, 0] = (int)journalSetup.TransactionDesignator;
                        _journalSetups[i, 1] = (int)journalSetup.TransactionType;

                        _journalSetups[i, 2] = journalSetup.CreditBudgetNumberFormula;
                        // Loads each formula's event here on the loading thread, ahead of use by
                        // the worker tasks.
                        journalSetup.CreditBudgetNumberFormula.Event.Load(); //no need to check result

                        _journalSetups[i, 3] = journalSetup.DebitBudgetNumberFormula;
                        journalSetup.DebitBudgetNumberFormula.Event.Load(); //no need to check result
                    }
                }
                else
                {
                    DefaultContext.LogException(result, "Failed when loading JournalSetupCollection records. Make sure Journal Formulas are setup.");
                }
            }
        }
    }
}
