/*
 * Drives one bill run through the batch generator's stages, picking a run state and an account
 * manager from the bill run's type. Generate stops concurrent runs within the process, calls the
 * bill run start procedure, runs the base generator, and then always runs the end procedure and
 * resets the context caches. During generation the base class repeatedly asks GetTasksToEnqueue
 * for work. Each call pulls the next account batch from the account manager and attaches it,
 * together with a context, to the cloned tasks. It stops when no accounts remain or a task has
 * failed. OnTaskError and OnStageFinished update the shared statistics and the error that Generate
 * throws at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchManager;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchManager.Generation;
using Welririx.Core.BatchManager.Generation.States;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Billing.BatchProcesses.BillGeneration.AccountManagement;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BatchProcesses.BillGeneration.States;
using Welririx.Billing.BatchProcesses.BillGeneration.Statistics;
using Welririx.Billing.BatchProcesses.BillGeneration.Tasks;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.BillGeneration
{
    public class BillGenerator : WelririxGenerator<BillGenerationContext>
    {
        #region Private Data

        private readonly IBillRun _billRun;
        /// <summary>
        /// True when no worker count is given, or the count is 1 or less. In that case every task
        /// shares the one user, bill run and DefaultContext instead of using per-call clones.
        /// </summary>
        private readonly bool _useSingleUser;
        private bool _hasErrorOccured;
        private static readonly object Sync = new object();
        /// <summary>
        /// Static, so at most one Generate runs per process across all BillGenerator instances; it
        /// is tested and set under Sync.
        /// </summary>
        private static volatile bool _generating;
        /// <summary>
        /// Holds the result of the most recent failing task, which Generate throws after the run
        /// when _hasErrorOccured is set.
        /// </summary>
        private Result _errorResult = Result.Success;

        #endregion

        #region Public Methods

        public IAccountManager AccountManager { get; private set; }

        public IAccountStatistics Statistics { get; private set; }

        #endregion

        #region Public Constructor

        public BillGenerator(IBillRun billRun, short? numberOfWorkers)
            : base(numberOfWorkers)
        {
            if (billRun == null)
                throw new ArgumentNullException("billRun", "BillRun is required for a BillGeneration");

            _billRun = billRun;
            // For example, null or 1 worker gives single-user mode, while 4 workers gives a cloned
            // user and bill run for each context.
            _useSingleUser = !(numberOfWorkers.HasValue && numberOfWorkers.Value > 1);
            // The state and the account manager both depend on RunType; an unsupported type throws
            // NotSupportedException here, before any context is built.
            base.State = GetDefaultState();

            Statistics = new AccountStatistics();
            AccountManager = GetAccountManagement();

            // Worked example: 1200 bills at a RunAverageBPM of 300 gives 1200 * 60 / 300 = 240.
            if (_billRun.IsResumeMode)
            {
                // Since we don't store the average BPM at run time, we can estimate it based on the average billing time
                Statistics.TimeTakenBeforeResume = _billRun.NumberOfBillsInRun * 60 / _billRun.RunAverageBPM;

                // Count the number of exceptions that occurred before resuming
                Statistics.IncrementBillsInException(_billRun.NumberOfExceptions);
            }

            // The default context is created after Statistics and AccountManager because it keeps
            // references to both. Contexts made later by GetContext share these same instances.
            base.DefaultContext = new BillGenerationContext(_billRun.UserInfo, _billRun, Statistics, AccountManager);
            // The flags are set on the passed bill run itself, which is also _billRun and the
            // default context's bill run.
            billRun.BatchFlags |= ComponentBatchFlags.Batch | ComponentBatchFlags.BillRunBatch 
                                | ComponentBatchFlags.ForceSelectAccount | ComponentBatchFlags.BillGeneration;
        }

        #endregion

        #region Public Properties

        public IBillRun BillRun
        {
            get { return _billRun; }
        }

        public new BillGenerationContext DefaultContext
        {
            get { return base.DefaultContext; }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Once any task has reported an error, null is returned for every stage, so no further
        /// work is enqueued.
        /// </summary>
        protected override List<IBatchTask> GetTasksToEnqueue(GeneratorStage stage)
        {
            if (_hasErrorOccured)
                return null;

            List<IBatchTask> tasks = null;
            if (stage == GeneratorStage.Generation)
            {
                // only enqueue tasks to generate bills if there are more bills to generate
                if (this.AccountManager.HasMoreAccounts)
                {
                    // The initial RunState contains one task (the BillGenerationTask). We 
                    // use the RunState.CreateClone() call to generate copy of this task; one
                    // for each thread and copy of the RunState.
                    tasks = base.GetTasksFromRunState(stage);

                    // Get the new context for this step; the clone that was enqueued by the
                    // previous step you just completed.
                    BillGenerationContext context = this.GetContext();

                    // get the next work package
                    AccountList workPackage = this.AccountManager.GetNextBatch(context.ClonedBillRun);

                    // A null or empty batch ends the generation stage by returning no tasks, even
                    // though HasMoreAccounts was true.
                    if (workPackage != null && workPackage.Count > 0)
                    {
                        // Every task in the list receives the same context and the same account
                        // batch. Only tasks whose Context is still null get the context.
                        foreach (IBatchTask task in tasks)
                        {
                            // "bash" all the clone tasks with the latest context
                            var welririxTask = task as WelririxContextTask;
                            if (welririxTask != null && welririxTask.Context == null)
                                welririxTask.Context = context;

                            // "bash" each BillGenerationTask with an account package
                            var generationTask = task as BillGenerationTask;
                            if (generationTask != null && workPackage != null && workPackage.Count > 0)
                                generationTask.Accounts = workPackage;
                        }
                    }
                    else
                    {
                        tasks = null;
                    }
                }
            }
            else
            {
                // Run the task specified by the state, when in Pre-Generation or Post-Generation stages
                tasks = base.GetTasksFromRunState(stage);
                BillGenerationContext context = this.GetContext();

                // Outside the generation stage no accounts are attached; tasks only receive a
                // context if they do not already have one.
                foreach (IBatchTask task in tasks)
                {
                    var welririxTask = task as WelririxContextTask;
                    if (welririxTask != null && welririxTask.Context == null)
                        welririxTask.Context = context;
                }
            }
            return tasks;
        }

        /// <summary>
        /// This method triggers when any task in the generation returns failure.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e">The args value will contain the task that failed.</param>
        protected override void OnTaskError(object source, BatchTaskEventArgs e)
        {
            ProcessLog.Publish(ProcessLog.BillRunLog,
                this, (_billRun.RunType).ToString() + " Bill generation process ended with errors from task " + e.Task.GetType().Name);

            // The flag stops further enqueuing and makes Generate throw after the run. A later
            // error overwrites _errorResult, so only the last failure is thrown.
            _hasErrorOccured = true;
            _errorResult = ((WelririxContextTask)e.Task).LastInvocationResult;
        }

        /// <summary>
        /// This event triggers when a Generation stage enqueues any tasks that need to be run to do
        /// work for the generation.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        protected override void OnStageFinished(object source, GeneratorEventArgs e)
        {
            var context = DefaultContext;

            // Closes the statistics for the finished stage. At the end of generation, the
            // GenerationWithPosting activity takes precedence over Generation, posting is closed
            // if present, and the optional refresh phases are logged. At post-generation, the run
            // is marked complete and the Complete activity is closed only for posted runs. Other
            // stages log nothing here.
            switch (e.Stage)
            {
                case GeneratorStage.PostGeneration:
                    {
                        Statistics.LogPhaseStatus(BillRunPhaseStatus.BillRunProcessingEnd);
                        Statistics.IsComplete = true;

                        if (context.ClonedBillRun.IsPosted)
                            Statistics.ManageActivity(NullDefault.DateTimeDefault, DateTime.Now, BillRunActivityType.Complete);
                        break;
                    }
                case GeneratorStage.Generation:
                    Statistics.LogPhaseStatus(BillRunPhaseStatus.GeneratePhaseEnd);
                    if (Statistics.ActivityExists(BillRunActivityType.GenerationWithPosting))
                        Statistics.ManageActivity(NullDefault.DateTimeDefault, DateTime.Now, BillRunActivityType.GenerationWithPosting);
                    else if (Statistics.ActivityExists(BillRunActivityType.Generation))
                        Statistics.ManageActivity(NullDefault.DateTimeDefault, DateTime.Now, BillRunActivityType.Generation);

                    if (Statistics.ActivityExists(BillRunActivityType.Posting))
                    {
                        Statistics.LogPhaseStatus(BillRunPhaseStatus.PostingEnd);
                        Statistics.ManageActivity(NullDefault.DateTimeDefault, DateTime.Now, BillRunActivityType.Posting);
                    }

                    if (context.ClonedBillRun.IsRefreshBillBalances)
                        Statistics.LogPhaseStatus(BillRunPhaseStatus.RefreshBillBalancesEnd);

                    if (context.ClonedBillRun.IsRefreshBillMailToInfo)
                        Statistics.LogPhaseStatus(BillRunPhaseStatus.RefreshBillMailInfoEnd);
                    break;
            }
            // A StatisticTask is enqueued after every stage, including stages the switch ignores,
            // before the base handler runs.
            this.EnqueueTask(new StatisticTask(this.DefaultContext));

            // Base call to register this task!
            base.OnStageFinished(source, e);
        }

        public override void Generate()
        {
            bool ownsGeneration = false;

            try
            {
                #region Hack to mitigate a thread sync issue in this object

                // The check and the set happen under one lock so that two callers cannot both see
                // _generating as false.
                lock (Sync)
                {
                    if (_generating)
                        throw new ApplicationException("An existing generation is currently in progress.  Run the process again later.");

                    _generating = true;
                    // ownsGeneration lets the finally block clear the flag only for the call that
                    // set it. A rejected second call therefore leaves the running generation's
                    // flag in place.
                    ownsGeneration = true;
                }

                #endregion

                // A generate date that is already set, for example on resume, is kept.
                if (_billRun.BillGenerateDate == NullDefault.DateTimeDefault)
                    _billRun.BillGenerateDate = DateTime.Now;

                ProcessLog.Publish(ProcessLog.BillRunLog, this, "__________________________________________________________________________________________________________");
                ProcessLog.Publish(ProcessLog.BillRunLog, this, (_billRun.RunType).ToString() + " Bill generation process started for BillRun Key " + _billRun.BillRunKey +
                    " at: " + _billRun.BillGenerateDate.ToString("yyyy-MM-dd HH:mm:ss.fff"));

                ProcessLog.Publish(ProcessLog.BillRunLog, this, "Starting pools for the process...");

                // TotalAccountsConsidered must be filled before the start procedure runs, because
                // that procedure passes it as @p_numaccounts.
                Statistics.IncrementTotalAccountsConsidered(AccountManager.GetTotalAccountsConsidered(_billRun));

                // On resume, bills already on the run are counted as processed, so progress
                // includes work done before the restart.
                if (_billRun.Bills.GetTotalCount() > 0 && _billRun.IsResumeMode)
                    Statistics.IncrementAccountsProcessed(_billRun.Bills.GetTotalCount());

                // Run Bill run start procedure
                LastInvocationResult += RunBillRunProcedure(QueryService.ResolveFor<BillingQueryService>().BillRunStart);

                // The base generator runs only when the start procedure succeeded.
                if (LastInvocationResult.IsSuccess)
                    base.Generate();
            }
            catch (Exception ex)
            {
                // Any exception, including the in-progress rejection, is rethrown as a
                // ResultException that carries its text. In that case the error check after the
                // finally block is never reached.
                string exString = Converter.ExceptionToString(ex);

                ProcessLog.Publish(ProcessLog.BillRunLog, this, exString);

                throw new ResultException(new Result(0, ResultSeverity.Error, exString));
            }
            finally
            {
                // Everything in this block runs on success, failure and exception alike, including
                // the bill run end procedure.
                ProcessLog.Publish(ProcessLog.BillRunLog, this, "Bill generation process finished.");
                // Reset runs on this thread only, so it clears this thread's context caches and
                // the shared principal total.
                BillGenerationContext.Reset();
                if (ownsGeneration)
                    _generating = false;

                DefaultContext.User.BatchFlags = ComponentBatchFlags.None;

                // Run Bill run end procedure
                LastInvocationResult += RunBillRunProcedure(QueryService.ResolveFor<BillingQueryService>().BillRunEnd);
            }

            // IBatch tasks may fail without causing exceptions; we must throw a result exception in this case.
            if (_hasErrorOccured)
                throw new ResultException(_errorResult);
        }

        /// <summary>
        /// Runs the stored procedure to start bill run. 
        /// </summary>
        /// <returns>Returns result containing @ret_status value from procedure.</returns>
        private Result RunBillRunProcedure(string query)
        {
            // Both parameters are marked Stored. The Result of ExecSqlNonSelect is what the caller
            // receives and adds to LastInvocationResult.
            DBStmtAndAll stmt = new DBStmtAndAll(query);
            stmt.StatementType = DBStatementType.StoredProcedure;
            stmt.Parameters.Add(new DBParameter("@p_billrunkey", _billRun.BillRunKey, DbType.Int32)
            {
                Destination = DBParameter.ParameterDestination.Stored
            });

            // Hack: Always include actual number of accounts processed - if process is resumed
            // start BPM calculation doesn't work without this
            stmt.Parameters.Add(new DBParameter("@p_numaccounts", this.Statistics.TotalAccountsConsidered, DbType.Int32)
            {
                Destination = DBParameter.ParameterDestination.Stored
            });

            ProcessLog.Publish(ProcessLog.BillRunLog, "BillGenerator", "Executing procedure " + query);
            int returnValue;
            var res = DataServices.ExecSqlNonSelect(_billRun.UserInfo.UsersDefaultProvider, stmt, out returnValue);

            ProcessLog.Publish(ProcessLog.BillRunLog, "BillGenerator", "Completed procedure " + query + ".  Result is " + res.Message);
            return res;
        }

        /// <summary>
        /// In single-user mode this returns the bill run's own user; otherwise it returns a new
        /// access user with the same name and a cloned provider, so each context has its own
        /// provider. Batch flags are OR'ed onto whichever user is returned, including the shared
        /// one.
        /// </summary>
        private IAccessUser GetUser()
        {
            // the overall context of the batch might use a single user
            IAccessUser u = _billRun.UserInfo;

            if (!_useSingleUser)
            {
                u = WelririxUtilities.CreateAccessUser((CDBProvider)u.UsersDefaultProvider.Clone(), u.UserName);
            }

            u.BatchFlags |= ComponentBatchFlags.Batch | ComponentBatchFlags.ForceSelectAccount;

            return u;
        }

        /// <summary>
        /// Returns the shared bill run in single-user mode. Otherwise it returns a clone for the
        /// given user, with the generate date, bill count, resume mode, frequency entries and batch
        /// flags copied across.
        /// </summary>
        private IBillRun GetBillRun(IAccessUser user)
        {
            IBillRun br = _billRun;

            if (!_useSingleUser)
            {
                br = _billRun.CloneBillRun(user);
                br.BillGenerateDate = _billRun.BillGenerateDate;
                // If a process is currently running and is not resumed as of now, pagers will not be loaded.
                // Hence listdictionary should be copied directly to properly calculate the billingperioddays(used for BPM calculations) 
                br.TotalNumberOfBills = _billRun.TotalNumberOfBills;
                br.IsResumeMode = _billRun.IsResumeMode;
                // Copy the process frequency days's dictionary 
                CopyListDictionary(br.FrequencyInfo, _billRun.FrequencyInfo);
                br.BatchFlags |= ComponentBatchFlags.BillGeneration | ComponentBatchFlags.Batch
                              | ComponentBatchFlags.ForceSelectAccount | ComponentBatchFlags.BillRunBatch;
            }

            return br;
        }

        /// <summary>
        /// Copies entries with ListDictionary.Add, which throws ArgumentException when the key is
        /// already present in the target. A null dictionary on either side raises a ResultException
        /// instead.
        /// </summary>
        private void CopyListDictionary(System.Collections.Specialized.ListDictionary listDicCopy, System.Collections.Specialized.ListDictionary listDicToCopy)
        {
            if (listDicCopy == null || listDicToCopy == null)
                throw new ResultException(new Result(this, 0x2673AC, ResultSeverity.Error,
                            "Unable to copy List Dictionary entries as List Dictionary instance is NULL in BillRun::CopyListDictionary."));
            foreach (System.Collections.DictionaryEntry entry in listDicToCopy)
            {
                listDicCopy.Add(entry.Key, entry.Value);
            }
        }

        /// <summary>
        /// In multi-user mode each call builds a new context with its own user and bill run clone,
        /// but with the generator's shared Statistics and AccountManager. The constructor also
        /// resets HasSystemError and UserExceptionLevel on the calling thread.
        /// </summary>
        private BillGenerationContext GetContext()
        {
            BillGenerationContext c = DefaultContext;

            if (!_useSingleUser)
            {
                IAccessUser u = GetUser();
                IBillRun br = GetBillRun(u);

                c = new BillGenerationContext(u, br, this.Statistics, this.AccountManager);
            }

            return c;
        }

        /// <summary>
        /// Only the CDR, Utility and Interim run types are handled, here and in
        /// GetAccountManagement, so the two switches must cover the same types.
        /// </summary>
        private RunState GetDefaultState()
        {
            switch (_billRun.RunType)
            {
                case BillRunType.CDR:
                    return new CdrRunState(_billRun);

                case BillRunType.Utility:
                    return new UtilityRunState(_billRun);

                case BillRunType.Interim:
                    return new InterimRunState(_billRun);

                default:
                    throw new NotSupportedException("The BillRunType '" + _billRun.RunType.ToString() + "' is not supported");
            }
        }

        private IAccountManager GetAccountManagement()
        {
            switch (_billRun.RunType)
            {
                case BillRunType.CDR:
                    return new CdrAccountManager(_billRun.CommitNumber);

                case BillRunType.Interim:
                    return new InterimAccountManager(_billRun.CommitNumber);

                case BillRunType.Utility:
                    return new UtilityAccountManager(_billRun.CommitNumber);

                default:
                    throw new NotSupportedException("The BillRunType '" + _billRun.RunType.ToString() + "' is not supported");
            }
        }
        #endregion
    }
}
