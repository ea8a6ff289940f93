/*
 * Drives a delinquency run through the batch generation framework. Generate sets the run's batch
 * flags on the default user, runs the base generation and clears the flags in a finally block. In
 * Stage1, each account manager from the fetcher either adds its next batch as a task or, when it
 * has no records left and a run key above 1, updates its statistics. Stage2 queues one
 * correspondence scheduling task from the first manager when that manager's run key is above 1.
 * Each task gets a new context from GetContext, whose user is shared or separate depending on the
 * worker count.
 */
namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{
    using System.Collections.Generic;

    using Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement;
    using Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement.Fetchers;
    using Welririx.Billing.BatchProcesses.DelinquencyRun.Statistics;
    using Welririx.Billing.BatchProcesses.DelinquencyRun.Tasks;
    using Welririx.Billing.BillingCommon;

    using Welririx.Core;
    using Welririx.Core.AccessControl;
    using Welririx.Core.Business;
    using Welririx.Core.BatchManager;
    using Welririx.Core.BatchManager.BatchTasks;
    using Welririx.Core.BatchManager.Generation;
    using Welririx.Core.Data;

public class DelinquencyGenerator : WelririxGenerator<DelinquencyContext>
    {
        private readonly bool _useSingleUser;
        /// <summary>
        /// These flags are set on the default user for the run and OR-ed onto each context user by
        /// GetUser.
        /// </summary>
        private readonly ComponentBatchFlags _batchFlags = ComponentBatchFlags.UseWorker | ComponentBatchFlags.CheckSecurity | ComponentBatchFlags.GenerateException | ComponentBatchFlags.DataIsolated;
        private readonly IAccountManagerFetcher _manager;
        private Result _errorResult = Result.Success;
        private readonly int _runKey = 1;

        public DelinquencyGenerator(IAccountManagerFetcher manager, short numberOfWorkers, IAccessUser accessUser, int runKey)
            : base(numberOfWorkers)
        {
            if (manager == null)
            {
                throw new System.ArgumentNullException("manager", "A valid Account Manager instance must be provided for DelinquencyRun process.");
            }

            _manager = manager;
            // With one worker or fewer (0 or 1), every context shares the default user; with more
            // workers, each context gets its own user.
            _useSingleUser = numberOfWorkers <= 1;

            base.DefaultContext = new DelinquencyContext(accessUser);

            this._runKey = runKey;
        }

        /// <summary>
        /// Read-only access to the base DefaultContext assigned in the constructor.
        /// </summary>
        protected new DelinquencyContext DefaultContext
        {
            get { return base.DefaultContext; }
        }

        public override void Generate()
        {
            try
            {
                ProcessLog.Publish(this, " Delinquency/Collections Run process started for Key " + _runKey.ToString());
                DefaultContext.User.BatchFlags = _batchFlags;

                base.Generate();

                ProcessLog.Publish(this, " Delinquency/Collections Run process finished for Key " + _runKey.ToString());
            }
            finally 
            {
                // Resetting the flags to None in finally clears them even when generation throws.
                DefaultContext.User.BatchFlags = ComponentBatchFlags.None;
            }
        }


        protected override List<IBatchTask> GetTasksToEnqueue(GeneratorStage stage)
        {
            // Stays null when no task is created, and null is then what the method returns.
            List<IBatchTask> tasks = null;
            switch (stage)
            {
                case GeneratorStage.Stage1:

                    // Each call takes at most one batch from each manager, in the fetcher's order.
                    foreach (IAccountManager manager in _manager.GetManagers())
                    {
                        DelinquencyContext context = GetContext(manager.DelinquencyRunCriteria, manager.AccountStatistics);
                        if (manager.HasMoreRecords)
                        {
                            IAccountBatch batch = manager.GetNextBatch(context);
                            if (tasks == null)
                            {
                                tasks = new List<IBatchTask>();
                            }

                            tasks.Add(new DefaultTask(context, batch));
                        }
                        else if (manager.DelinquencyRunCriteria.RunKey > 1)
                        {
                            // A manager with no records left and a run key above 1 updates its
                            // statistics instead of queuing a task.
                            DelinquencyStatisticsContext statsContext =
                               new DelinquencyStatisticsContext(context.User);
                           
                            manager.AccountStatistics.UpdateStatistics(statsContext);
                        }
                    }
                    break;

                case GeneratorStage.Stage2:
                    // The correspondence task uses only the first manager's criteria and
                    // statistics.
                    IAccountManager manager_ = _manager.GetManagers()[0];
                    if (manager_.DelinquencyRunCriteria.RunKey > 1)
                    {
                        tasks = new List<IBatchTask>();
                        tasks.Add(new ScheduleCorrespondanceTask(GetContext(manager_.DelinquencyRunCriteria, manager_.AccountStatistics)));
                    }
                    break;

            }

            return tasks;
        }

        private DelinquencyContext GetContext(IDelinquencyRunCriteria runCriteria, IAccountStatistics statistics)
        {
            return new DelinquencyContext(GetUser(), runCriteria, statistics);
        }

        private IAccessUser GetUser()
        {
            IAccessUser user = DefaultContext.User;
            if (!_useSingleUser)
            {
                // With several workers, each context gets a new access user with the same user
                // name on a clone of the default provider, so workers do not share one provider.
                user = WelririxUtilities.CreateAccessUser((CDBProvider)user.UsersDefaultProvider.Clone(), user.UserName);
            }

            // The flags are OR-ed in, which keeps any flags the user already has.
            user.BatchFlags |= _batchFlags;
            return user;
        }
    }
}
