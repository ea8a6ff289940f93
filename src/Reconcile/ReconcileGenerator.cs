/*
 * Drives a reconcile run across workers. It selects the keys of qualifying accounts once, hands
 * them out page by page as ReconcileTask batches, and after each batch merges the batch's keys and
 * reconciled count into a shared ReconcileRunStatus. It then runs a PostReconcileTask on the same
 * worker to save the running count. When generation ends, even through an exception,
 * FinalizeReconcileTask runs with the merged keys and closes the run. When RequiresCloning is set,
 * each batch gets its own access user with a cloned provider and a reloaded copy of the run;
 * otherwise batches share the default user and the original run object.
 */
using System.Collections.Generic;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchManager;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchManager.Generation;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Data.Paging;
using Welririx.Core.Security;
using Welririx.Core;
using System;
using System.Linq;
using Welririx.Billing.BillingCommon;
using Welririx.Billing.BatchProcesses.Reconcile.Tasks;

namespace Welririx.Billing.BatchProcesses.Reconcile
{
    public class ReconcileGenerator : WelririxGenerator<ReconcileContext>
    {
        private readonly IReconcileRun _reconcileRun;

        /// <summary>
        /// The pager is created on the first batch request and paged from then on; null means the
        /// keys have not been loaded yet.
        /// </summary>
        private ListPager<int> _accountKeys;

        public ReconcileRunStatus RunStatus { get; private set; }

        public ReconcileGenerator(IReconcileRun reconcileRun, short numberOfWorkers)
            : base(numberOfWorkers)
        {
            if (reconcileRun == null)
            {
                throw new System.ArgumentNullException("ReconcileRun", "A valid ReconcileRun component must be provided for the generation process");
            }

            _reconcileRun = reconcileRun;
            // The flag is added with |=, so flags already set on the run are kept.
            _reconcileRun.BatchFlags |= ComponentBatchFlags.DesktopBatchTransaction;
            this.RunStatus = new ReconcileRunStatus();

            DefaultContext = GetContext(reconcileRun.UserInfo);
        }

        public override void Generate()
        {
            try
            {
                // The finalize step sits in finally so the run is closed and the user's flags
                // reset even when generation throws. The finalize result is added to
                // LastInvocationResult.
                base.Generate();
            }
            finally
            {
                var context = CreateContext();
                var task = new FinalizeReconcileTask(context, this.RunStatus, this.GetClonedReconcileRun(context.User));
                LastInvocationResult += task.Invoke();

                // This resets every batch flag on the default user, not only the flag added in the
                // constructor.
                DefaultContext.User.BatchFlags = ComponentBatchFlags.None;
            }
        }

        protected override List<IBatchTask> GetTasksToEnqueue(GeneratorStage stage)
        {
            List<IBatchTask> tasks = new List<IBatchTask>();

            // Only the Generation stage enqueues work, and each call yields at most one
            // ReconcileTask for the next page of keys. Once the pages run out, an empty collection
            // comes back and null is returned.
            if (stage == GeneratorStage.Generation)
            {
                var context = GetContext(GetUser());
                IAccountCollection accounts = GetNextAccountBatch(context.User);
                if (accounts != null && accounts.Count > 0)
                {
                    tasks.Add(new ReconcileTask(accounts, context));
                }
            }

            if (tasks.Count > 0)
                return tasks;

            return null;
        }
        protected override void OnAfterTaskInvoked(object source, WorkerEventArgs e)
        {
            // Other task types, including the PostReconcileTask started below, skip this
            // bookkeeping and go straight to the base handler.
            var completedTask = e.Task as ReconcileTask;
            if (completedTask != null)
            {
                // ReconcileRunStatus uses a lock and Interlocked here, because workers finish
                // batches concurrently.
                this.RunStatus.MergeAccountKeys(completedTask.AccountKeys);
                this.RunStatus.IncrementAccountsReconciled(completedTask.AccountsReconciled);
                
                // The running total is copied onto a run loaded under the batch's user.
                // PostReconcileTask then saves it with the batch's context.
                var reconcileRun = this.GetClonedReconcileRun(completedTask.Context.User);
                reconcileRun.AccountsReconciled = this.RunStatus.AccountsReconciled;
                
                var task = new PostReconcileTask(reconcileRun) { Context = completedTask.Context };
                e.Worker.InvokeTask(task);
            }

            base.OnAfterTaskInvoked(source, e);
        }

        private IAccessUser GetUser()
        {
            // With cloning, each call builds a new access user on a copy of the run user's default
            // provider, under the same user name.
            return RequiresCloning
                       ? WelririxUtilities.CreateAccessUser(
                           (CDBProvider)_reconcileRun.UserInfo.UsersDefaultProvider.Clone(),
                           _reconcileRun.UserInfo.UserName)
                       : DefaultContext.User;

        }

        private ReconcileContext GetContext(IAccessUser clonedUser)
        {
            return new ReconcileContext(clonedUser)
            {
                ReconcileRunKey = _reconcileRun.ReconcileRunKey,
                ReconcileScheduleKey = _reconcileRun.Schedule.ScheduleKey
            };
        }

        private IReconcileRun GetClonedReconcileRun(IAccessUser user)
        {
            var run = _reconcileRun;

            if (RequiresCloning)
            {
                // A null user falls back to the current security user. The copy is reloaded by
                // key, so it holds the stored state rather than the generator's in-memory object.
                run = ServerApplication.NewComponent<IReconcileRun>(user ?? UserSecurityService.CurrentUser);
                run.ReconcileRunKey = this._reconcileRun.ReconcileRunKey;
                run.LoadByKey().Assert();
            }
            
            return run;
        }

        private IAccountCollection GetNextAccountBatch(IAccessUser user)
        {
            if (_accountKeys == null)
            {
                // This is double-checked locking: the keys are queried only once, even if several
                // workers ask for the first batch together.
                lock (this)
                {
                    if (_accountKeys == null)
                    {
                        var keys = LoadAccountKeys();
                        _accountKeys = new ListPager<int>(keys);

                        int maxBatchUpdateLimit = ServerApplication.SysConfig.MaxBatchUpdateLimit;
                        // The page size is the smaller of the system batch limit and the run's
                        // commit number. For example, a limit of 500 with a commit number of 200
                        // gives pages of 200 keys.
                        _accountKeys.MaxRecords = ((maxBatchUpdateLimit < _reconcileRun.CommitNumber) ? maxBatchUpdateLimit : _reconcileRun.CommitNumber);
                    }
                }
            }

            var collection = ServerApplication.NewComponent<IAccountCollection>(user);
            collection.MaxRecords = 0;

            _accountKeys.PageNext();
            // An exhausted pager leaves the collection empty, and GetTasksToEnqueue treats an
            // empty collection as no more work.
            if (_accountKeys.List.Count > 0)
            {
                var idoCollection = new DBOperativeCollection { new IDOperativeByCommonID("Billing", "Account.AccountKey", ComparisonOperator.Is, _accountKeys.List) };
                try
                {
                    collection.Load(idoCollection).Assert();
                }
                catch (ResultException ex)
                {
                    // Both failure paths log under account key 1 and then rethrow, so the error
                    // still reaches the generator.
                    ProcessLog.Save(1, ex.Result, "ReconcileGenerator: GetReconcileAccounts", _reconcileRun.ReconcileRunKey, _reconcileRun.UserInfo, UserExceptionProcessType.ReconcileRun, _reconcileRun.Schedule.ScheduleKey);
                    throw;
                }
                catch (Exception er)
                {
                    var res = new Result(1, ResultSeverity.Error, "Error in ReconcileGenarator:GetReconcileAccounts", er);
                    ProcessLog.Save(1, res, "ReconcileGenerator: GetReconcileAccounts", _reconcileRun.ReconcileRunKey, _reconcileRun.UserInfo, UserExceptionProcessType.ReconcileRun, _reconcileRun.Schedule.ScheduleKey);
                    throw;
                }
            }

            return collection;
        }

        private IEnumerable<int> LoadAccountKeys()
        {
            var cstmt = DefaultContext.User.GetProvider();
            var dialect = cstmt.Dialect;
            // The run's own criteria produce the base account query, and each branch below extends
            // it with an EXISTS test.
            var opCollection = _reconcileRun.CreateCriteriaForAccountsToReconcile();

            string pendMainSQL;
            var selectCollection = new DBOperativeCollection { new IDOperativeByCommonID("Billing", "Account.AccountKey") };
            CStmtHandler.GetInstance().GenerateSQL(selectCollection, opCollection, null, out pendMainSQL).Assert();

            string selectFeeSubQuery = " UNION " + pendMainSQL +
                " and exists (select 0 from CDR.APFEE where " + dialect.RenderUpperFunction("stat") + " in ('I','U') and billacctkey=account.accountkey)";

            if (!DefaultContext.User.HasPurchasedServerLicense("CDR Billing"))
            {
                selectFeeSubQuery = "";
            }
            // UNION returns each account key once, even when an account has several kinds of open
            // items. The status columns pass through the dialect's upper function, so a lowercase
            // 'n' also counts as open.
            string selectFinalSQL = string.Format(@"
{0} and exists(select 0 from billing.bill where {1}='N' and accountkey=account.accountkey)
UNION
{0} and exists (select 0 from billing.oneoffcharge where {2}='N' and accountkey=account.accountkey) 
UNION
{0} and exists (select 0 from billing.adjustment where {2}='N' and amount>0 and accountkey=account.accountkey) 
UNION
{0} and exists (select 0 from billing.depositcharge where {2}='N' and accountkey=account.accountkey) {3}",
 pendMainSQL, dialect.RenderUpperFunction("paidstat"), dialect.RenderUpperFunction("fullypaidstat"), selectFeeSubQuery);

            List<int> accounts = new List<int>();

            // execute the SQL above to return a set...
            System.Data.IDataReader reader;
            DataServices.ExecSQL(cstmt, selectFinalSQL, out reader).Assert();

            using (reader)
            {
                // ...then step through the set...
                while (reader.Read())
                {
                    accounts.Add(Converter.ConvertToInt32(reader[0]));
                } // ...continue to next account
            }

            // The count of qualifying keys is stored on the run and saved at once. A failed Update
            // throws through Assert before any batch is handed out.
            _reconcileRun.TotalNumberOfAccounts = accounts.Count;
            _reconcileRun.Update().Assert();

            ProcessLog.Publish("ReconcileGenerator:", "Retrieved estimated " +
                                                      _reconcileRun.TotalNumberOfAccounts +
                                                      " qualifying accounts for Reconcile Run: " +
                                                      _reconcileRun.ReconcileRunKey);

            return accounts;
        }
    }
}
