using System;
using System.Collections.Generic;
using System.Threading;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.BatchProcessing;
using Welririx.Core.BatchManager;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchManager.Generation;
using Welririx.Core.BatchManager.Generation.Context;
using Welririx.Billing.BatchProcesses.DirectDebit.States;
using Welririx.Billing.BatchProcesses.DirectDebit.Tasks;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    /// <summary>
    /// The generator object that controls tasks and contexts to execute the generation process.
    /// </summary>
    public class DirectDebitGenerator : WelririxGenerator<DirectDebitContext>
    {
        /// <summary>
        /// Static, so only one generation in the process can run at a time; checked and set under
        /// the lock.
        /// </summary>
        private static volatile bool _generating = false;
        private static readonly object _sync = new object();

        private readonly int _commitNumber;
        private bool _hasErrorOccurred = false;

        private readonly WorkerPool _statisticsPool;

        /// <summary>
        /// Constructor accepting necessary objects.
        /// </summary>
        public DirectDebitGenerator(IDirectDebitRun ddRun, DDRProcessBase processBase, IAccessUser user, Int16 numberOfWorkers, int commitNumber)
            : base(numberOfWorkers)
        {
            if (processBase == null)
            {
                throw new ArgumentNullException("Accounts", "A valid IAccountCollection must be provided for the generation process.");
            }

            _commitNumber = commitNumber;

            // The default context holds the run given here; clones made later reload the same run
            // key under a cloned user.
            base.DefaultContext = new DirectDebitContext(user, processBase, ddRun, commitNumber);
            processBase.DDRunLoginUser = user;

            // Mark this component for batch mode.
            ddRun.BatchFlags |= ComponentBatchFlags.DesignerReplicationMode;
            ITask task = ddRun.Schedule.Task;
            task.BatchFlags = task.BatchFlags | ComponentBatchFlags.DesignerReplicationMode;

            base.State = new DefaultState();

            //Override default batch size
            DirectDebitManager.TaskBatchSize = commitNumber;

            // A single worker, so progress updates are written one at a time in queue order.
            _statisticsPool = new WorkerPool(1);

            this.AllowClone = true;
        }

        /// <summary>
        /// If this is set to true, the generator will clone the component when forced.
        /// A forced clone is when the generator deems the situation requires a clone and
        /// it will clone it even if the flag says we won't.
        /// </summary>
        public bool AllowClone { get; set; }

        /// <summary>
        /// Executes the generation process.
        /// </summary>
        public override void Generate()
        {
            ProcessLog.Publish("DirectDebitGenerator.Generate()", "Direct Debit Generator Started: __________________________________________________________________________________________________________");
            ProcessLog.Publish("DirectDebitGenerator.Generate()", DefaultContext.ExtractDateBatches.Count.ToString() + " Extract Date batches for DD Run: " + DefaultContext.ClonedDDRun.DirectDebitRunKey.ToString());
            ProcessLog.Publish("DirectDebitGenerator.Generate()", DefaultContext.PrenoteAccounts.Count.ToString() + " Prenote Accounts for DD Run: " + DefaultContext.ClonedDDRun.DirectDebitRunKey.ToString());

            // Only the caller that set the flag may clear it and reset the manager, so a rejected
            // second call cannot undo a running generation.
            bool ownsGeneration = false;
            try
            {
                lock (_sync)
                {
                    if (_generating)
                    {
                        throw new ApplicationException("An existing generation is currently in progress.  Run the process again later.");
                    }
                    _generating = true;
                    ownsGeneration = true;
                }

                // The manager works from static state, which is why concurrent generations are
                // refused.
                DirectDebitManager.DDMExtractDateBatches = DefaultContext.ExtractDateBatches;
                DirectDebitManager.DDMPrenoteAccounts = DefaultContext.PrenoteAccounts;

                if ((DirectDebitManager.DDMExtractDateBatches.Count > 0) || (DirectDebitManager.DDMPrenoteAccounts.Count > 0))
                {

                    _statisticsPool.Start();
                    base.Generate();
                    // Waits until queued progress updates are taken by the worker before the pool
                    // is stopped in the finally block.
                    while (_statisticsPool.TasksCount > 0)
                    {
                        Thread.Sleep(500);
                    }

                }
                else
                { ProcessLog.Publish("DirectDebitGenerator.Generate()", "No prenote accounts or extract date batches were found"); }

                ProcessLog.Publish("DirectDebitGenerator.Generate()", "Direct Debit Generator finished: __________________________________________________________________________________________________________");
            }
            catch (Exception e)
            {
                //log and then throw exception
                String exceptionString = Welririx.Core.Converter.ExceptionToString(e);
                ProcessLog.Publish("DirectDebitGenerator.Generate()", exceptionString);
                throw new ResultException(new Result(0L, ResultSeverity.Error, e));
            }
            finally
            {
                if (ownsGeneration)
                {
                    _generating = false;
                    DirectDebitManager.ResetDirectDebitExtactDateBatch();
                    DirectDebitManager.ResetDirectDebitPrenote();
                }
                // Batch flags on the user are cleared even on failure or rejection.
                DefaultContext.User.BatchFlags = ComponentBatchFlags.None;
                // The pool is stopped and disposed in every case, so one generator cannot generate
                // twice.
                _statisticsPool.Stop();
                _statisticsPool.Dispose();
            }
        }

        /// <summary>
        /// Returns the tasks that should be enqueued for a given stage.
        /// </summary>
        protected override List<IBatchTask> GetTasksToEnqueue(GeneratorStage stage)
        {
            List<IBatchTask> taskList = new List<IBatchTask>();

            if (stage == GeneratorStage.Retrieval)
            {
                // After any task error no new tasks are made, so the run stops once current work
                // ends.
                if (!_hasErrorOccurred)
                {
                    IOrderedBatchTask ddTask = CreateDirectDebitTask();
                    if (ddTask != null)
                    {
                        taskList.Add(ddTask);
                    }

                    IOrderedBatchTask prenoteTask = CreatePrenoteTask();
                    if (prenoteTask != null)
                    { taskList.Add(prenoteTask);}
                }
            }

            // Returns null rather than an empty list when there is nothing more to enqueue.
            if (!(taskList.Count > 0)) return null;
            return taskList;
        }

        /// <summary>
        /// Gets the next DirectDebit instance to invoke.
        /// </summary>
        private IOrderedBatchTask CreateDirectDebitTask()
        {
            IOrderedBatchTask nextDirectDebitTask = null;
            if (DirectDebitManager.HasMoreDDBill)
            {
                List<ExtractDateBatch> batch = DirectDebitManager.GetNextDDMExtractDateBatch(DefaultContext.User);

                if (batch != null && batch.Count > 0)
                {
                    // Each task works on a copy of the run data of its own: progress adds the
                    // copy's counters to the stored totals, which a shared copy would repeat.
                    DirectDebitContext context = GetContext(true);
                    nextDirectDebitTask = new DirectDebitTask(context, batch);
                    nextDirectDebitTask.ProgressChanged += task_ProgressChanged;
                }
            }
            return nextDirectDebitTask;
        }

        /// <summary>
        /// Gets the next prenote instance to invoke.
        /// </summary>
        private IOrderedBatchTask CreatePrenoteTask()
        {
            IOrderedBatchTask nextPrenoteTask = null;
            if (DirectDebitManager.HasMorePrenoteAccount)
            {
                List<PrenoteAccount> batch = DirectDebitManager.GetNextDDMPrenoteAccounts(DefaultContext.User);

                if (batch != null && batch.Count > 0)
                {
                    DirectDebitContext context = GetContext(true);
                    nextPrenoteTask = new PrenoteTask(context, batch);
                    nextPrenoteTask.ProgressChanged += task_ProgressChanged;
                }
            }
            return nextPrenoteTask;
        }

        /// <summary>
        /// Handles status reporting when tasks throw exceptions.
        /// </summary>
        protected override void OnTaskError(object source, BatchTaskEventArgs e)
        {
            ProcessLog.Publish(this.ToString(), " Direct Debit Run process ended with errors from task " + e.Task.GetType().Name);
            _hasErrorOccurred = true;
        }

        /// <summary>
        /// Reports current progress from the contexts held within tasks.
        /// </summary>
        protected override void OnAfterTaskInvoked(object source, WorkerEventArgs e)
        {
            WelririxContextTask task = e.Task as WelririxContextTask;
            if (task != null)
            {
                // Progress is reported after each task invocation as well as on progress events.
                WelririxProgressUpdated(task.Context as DirectDebitContext);
            }
            base.OnAfterTaskInvoked(source, e);
        }

        private void task_ProgressChanged(object sender, BatchTaskProgressEventArgs e)
        {
            WelririxContextTask task = e.Task as WelririxContextTask;
            if (task != null)
            {
                WelririxProgressUpdated(task.Context as DirectDebitContext);
            }
        }

        /// <summary>
        /// Scans out the correct progress and updates the batch.
        /// </summary>
        private void WelririxProgressUpdated(DirectDebitContext context)
        {
            if (context != null)
            {
                // Get the latest clone.
                DirectDebitContext bc = GetContext(true, context.DDRProcessBase);
                ProgressTask progressTask = new ProgressTask(bc.ClonedDDRun, bc.DDRProcessBase.DDRunProcessData);
                _statisticsPool.EnqueueTask(progressTask);
            }
        }

        /// <summary>
        /// Scans out the available contexts and returns an available one.
        /// </summary>
        /// <param name="forceClone">True if a clone is needed no matter what.</param>
        /// <returns>A context that can be used by a task.</returns>
        private DirectDebitContext GetContext(bool forceClone)
        {
            return GetContext(forceClone, DefaultContext.DDRProcessBase);
        }

        private DirectDebitContext GetContext(bool forceClone, DDRProcessBase processBase)
        {
            // Without AllowClone every caller shares the default context, even when a clone is
            // forced.
            if (this.AllowClone && (forceClone || this.RequiresCloning))
            {
                IAccessUser loggedInUser = DefaultContext.User;
                // Each clone gets its own provider copy, so tasks do not share a connection or
                // transaction.
                IAccessUser clonedUser = WelririxUtilities.CreateAccessUser((CDBProvider)loggedInUser.UsersDefaultProvider.Clone(), loggedInUser.UserName);

                //Clone the DD Run
                IDirectDebitRun clonedDDRun = ServerApplication.NewComponent<IDirectDebitRun>(clonedUser);
                clonedDDRun.DirectDebitRunKey = DefaultContext.ClonedDDRun.DirectDebitRunKey;

                Result loadResult = clonedDDRun.LoadByKey();
                clonedDDRun.BatchFlags |= ComponentBatchFlags.DesignerReplicationMode | ComponentBatchFlags.Reinitialize;

                // Flags are set before the load is checked, but a failed load throws, so no
                // context is built from an unloaded run.
                if (loadResult.HasFailed)
                {
                    throw new ResultException(loadResult);
                }

                DDRProcessBase proc = processBase.Clone(clonedDDRun);
                proc.DDRunLoginUser = clonedUser;

                //Return new context object with the cloned user and new DD Run
                return new DirectDebitContext(clonedUser, proc, clonedDDRun, _commitNumber);
            }

            return DefaultContext;
        }
    }
}
