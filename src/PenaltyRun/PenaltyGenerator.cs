/*
 * Drives a penalty run or a reversal run over a pool of workers. The constructor picks a state and
 * an account manager by run type: a reversal gets WaivePenaltyState with
 * ReversePenaltyAccountManager, and any other run gets PenaltyRunState with PenaltyAccountManager.
 * At each stage, GetTasksToEnqueue takes the tasks the state builds, draws the next batch of
 * account keys in the middle stages, and hands every context-free task a context. With more than
 * one worker, each call builds a new context with its own user and cloned penalty, all sharing one
 * Statistics object. A static flag lets only one generation run at a time in the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welririx.Billing.BatchProcesses.PenaltyRun.AccountManagement;
using Welririx.Billing.BatchProcesses.PenaltyRun.States;
using Welririx.Billing.BatchProcesses.PenaltyRun.Statistics;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchManager;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchManager.Generation;
using Welririx.Core.BatchManager.Generation.States;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing.BatchProcesses.PenaltyRun
{
    public class PenaltyGenerator : WelririxGenerator<PenaltyContext>
    {
        /// <summary>
        /// Sync and _generating are static, so they guard generation across every PenaltyGenerator
        /// instance, not just this one.
        /// </summary>
        private static readonly object Sync = new object();
        private readonly IPenalty _penalty;
        private readonly bool _useSingleUser;
        private Result _errorResult = Result.Success;
        private static volatile bool _generating;
        /// <summary>
        /// These flags are OR'd onto the penalty and its user in the constructor, and onto each
        /// worker user in GetUser.
        /// </summary>
        private ComponentBatchFlags _batchFlags = ComponentBatchFlags.ThrowExceptionIfFkAndPkAreEqual | ComponentBatchFlags.VoidConvenienceFees | ComponentBatchFlags.InitialValuePopulated |
                                                  ComponentBatchFlags.LoggingDisabled;

        public IAccountStatistics Statistics { get; private set; }

        public IAccountManager AccountManager { get; private set; }

        public new PenaltyContext DefaultContext
        {
            get { return base.DefaultContext; }
        }

        public PenaltyGenerator(IPenalty penalty, short numberOfWorkers)
            : base(numberOfWorkers, null, null)
        {
            if (penalty == null)
            {
                throw new ArgumentNullException("penalty", "A valid Penalty component must be provided for the generation process");
            }
            _penalty = penalty;
            // Zero or one worker means every task shares the penalty's own user and the default
            // context.
            _useSingleUser = numberOfWorkers > 1 ? false : true;

            State = GetDefaultState();

            Statistics = new AccountStatistics();
            _penalty.UserInfo.BatchFlags |= _batchFlags;
            _penalty.BatchFlags |= _batchFlags;
            base.DefaultContext = new PenaltyContext(_penalty.UserInfo, _penalty, Statistics);
            AccountManager = GetAccountManagement(DefaultContext);
        }

        protected override List<IBatchTask> GetTasksToEnqueue(GeneratorStage stage)
        {
            List<IBatchTask> retVal = null;
            IEnumerable<int> accountKeys = null;

            // The state decides which tasks this stage gets. The context is made before the switch
            // so that the same object is passed to GetNextBatch and then attached to the tasks.
            retVal = GetTasksFromRunState(stage);
            PenaltyContext context = GetContext();

            switch (stage)
            {
                case GeneratorStage.Initialize:
                    Statistics.StartDateTime = DateTime.Now;
                    // The Initialize and PostProcess stages attach a context whose AccountKeys is
                    // null, since no batch is drawn for them.
                    AddContextToTasks(retVal, accountKeys, context);
                    break;
                case GeneratorStage.PostProcess:
                    Statistics.IsComplete = true;
                    Statistics.StopDateTime = DateTime.Now;
                    AddContextToTasks(retVal, accountKeys, context);
                    break;
                default:
                    if (AccountManager.HasMoreAccounts)
                    {
                        accountKeys = AccountManager.GetNextBatch(context);
                        AddContextToTasks(retVal, accountKeys, context);
                    }
                    // When no batch was drawn, or the batch was empty, the method returns null
                    // rather than tasks with no accounts to work on.
                    if (accountKeys == null || accountKeys.Count() == 0)
                    {
                        retVal = null;
                    }
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Only context tasks whose Context is still null receive this context and its keys. Tasks
        /// of other kinds, and tasks that already carry a context, are left as they are. All tasks
        /// filled in one call share the same context object.
        /// </summary>
        private static void AddContextToTasks(List<IBatchTask> retVal, IEnumerable<int> accountKeys, PenaltyContext context)
        {
            foreach (IBatchTask task in retVal)
            {
                var contextTask = task as WelririxContextTask;

                if (contextTask != null && contextTask.Context == null)
                {
                    contextTask.Context = context;
                    ((PenaltyContext)contextTask.Context).AccountKeys = accountKeys;
                }
            }
        }

        public override void Generate()
        {
            // ownsGeneration stays false when another generation is running, so the finally block
            // does not clear that other run's flag or cache.
            bool ownsGeneration = false;
            try
            {
                // The check and the set happen under one lock, so two callers cannot both see
                // _generating as false.
                lock (Sync)
                {
                    if (_generating)
                    {
                        throw new ApplicationException("An existing generation is currently in progress.  Run the process again later.");
                    }
                    _generating = true;
                    ownsGeneration = true;
                }

                ProcessLog.Publish(this, "__________________________________________________________________________________________________________");
                ProcessLog.Publish(this, string.Format(" Penalty Run process started for Penalty Key {0} at: {1}", _penalty.PenaltyKey.ToString(), _penalty.InitiatedDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff")));
                ProcessLog.Publish(this, "Starting pools for the process...");

                // The total comes from the account manager before the workers start.
                Statistics.IncrementTotalAccountsConsidered(AccountManager.GetTotalAccountsConsidered());
                base.Generate();

                ProcessLog.Publish(this, "Penalty Run process finished.");
            }
            catch (Exception ex)
            {
                // Any failure, including the refusal above when a generation is already running,
                // is recorded in LastInvocationResult rather than rethrown.
                LastInvocationResult += new Result(0, ResultSeverity.Error, ex);
            }
            finally
            {
                if (ownsGeneration)
                {
                    // Only the owning call resets the shared cache, clears the default user's
                    // batch flags and releases the flag, which lets a later Generate start.
                    PenaltyContext.ResetCache();
                    DefaultContext.User.BatchFlags = ComponentBatchFlags.None;
                    _generating = false;
                }
            }
        }

        private IAccountManager GetAccountManagement(PenaltyContext context)
        {
            if (_penalty.RunType != PenaltyRunType.Reversal)
                return new PenaltyAccountManager(context);
            else
            {
                return new ReversePenaltyAccountManager(context);
            }
        }

        private RunState GetDefaultState()
        {
            if (_penalty.RunType != PenaltyRunType.Reversal)
                return new PenaltyRunState(_penalty);
            else
                return new WaivePenaltyState(_penalty);

        }

        /// <summary>
        /// With several workers, each context gets a new access user built from a clone of the
        /// default provider under the same user name, and the batch flags are applied to that user
        /// too.
        /// </summary>
        private IAccessUser GetUser()
        {
            IAccessUser retVal = _penalty.UserInfo;

            if (_useSingleUser == false)
            {
                retVal = WelririxUtilities.CreateAccessUser((CDBProvider)retVal.UsersDefaultProvider.Clone(), retVal.UserName);
                retVal.BatchFlags |= _batchFlags;
            }
            return retVal;
        }

        /// <summary>
        /// With several workers, the penalty is cloned for the new user. Total accounts, run date
        /// and the reversed run's key are then set from the original so the clone agrees with it on
        /// them.
        /// </summary>
        private IPenalty GetPenaltyRun(IAccessUser user)
        {
            IPenalty retval = _penalty;

            if (_useSingleUser == false)
            {
                retval = _penalty.ClonePenaltyRun(user);
                retval.TotalNumberOfAccounts = _penalty.TotalNumberOfAccounts;
                retval.RunDate = _penalty.RunDate;
                retval.ReversalOfRun.PenaltyKey = _penalty.ReversalOfRun.PenaltyKey;
            }
            return retval;
        }

        /// <summary>
        /// With several workers, every call makes a new context, but all of them share the same
        /// Statistics, so counts from every worker add up in one object.
        /// </summary>
        private PenaltyContext GetContext()
        {
            PenaltyContext retVal = DefaultContext;

            if (_useSingleUser == false)
            {
                IAccessUser user = GetUser();
                IPenalty penaltyRun = GetPenaltyRun(user);
                retVal = new PenaltyContext(user, penaltyRun, Statistics);
            }
            return retVal;
        }
    }
}
