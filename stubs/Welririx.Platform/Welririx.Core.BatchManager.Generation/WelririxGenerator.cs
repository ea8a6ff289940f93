// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchManager.Generation.Context;
using Welririx.Core.BatchManager.Generation.States;
using Welririx.Core.Data;

namespace Welririx.Core.BatchManager.Generation
{
    /// <summary>
    /// The batch manager. Generate runs three stages: PreGeneration (the state's startup chain),
    /// Generation (the parallel chain, once per work package) and PostGeneration (the cleanup
    /// chain). In each stage GetTasksToEnqueue gives the tasks to run; in the Generation stage it
    /// is called again whenever a worker is free, until it returns null or an empty list. The
    /// tasks of one list that are nobody's successor go to the workers; each runs with its
    /// successors on one worker thread. Every task's result adds to LastInvocationResult, one
    /// finished task at a time.
    /// </summary>
    public abstract class WelririxGenerator<T> where T : DefaultGenerationContext<T>, new()
    {
        private readonly object _sync = new object();
        private readonly object _taskInvoked = new object();
        private readonly Dictionary<GeneratorStage, IOrderedBatchTask> _chains = new Dictionary<GeneratorStage, IOrderedBatchTask>();
        private Result _lastInvocationResult = Result.Success;

        protected WelririxGenerator(short? numberOfWorkers)
            : this(numberOfWorkers, null, null)
        {
        }

        protected WelririxGenerator(short? numberOfWorkers, RunState state, T defaultContext)
        {
            NumberOfWorkers = (short)(numberOfWorkers.HasValue && numberOfWorkers.Value > 1 ? numberOfWorkers.Value : 1);
            State = state;
            DefaultContext = defaultContext ?? new T();
        }

        public short NumberOfWorkers { get; private set; }

        public RunState State { get; set; }

        public T DefaultContext { get; set; }

        /// <summary>With more than one worker, each task gets a user with a connection of its own.</summary>
        public bool RequiresCloning { get { return NumberOfWorkers > 1; } }

        public Result LastInvocationResult
        {
            get { lock (_sync) return _lastInvocationResult; }
            set { lock (_sync) _lastInvocationResult = value ?? Result.Success; }
        }

        /// <summary>
        /// The state's three chains are built first, from the run's flags as they stand when the
        /// generation starts (tasks of the run change them as it goes), then the stages run.
        /// </summary>
        public virtual void Generate()
        {
            foreach (var stage in new[] { GeneratorStage.PreGeneration, GeneratorStage.Generation, GeneratorStage.PostGeneration })
                Chain(stage);
            RunStage(GeneratorStage.PreGeneration);
            RunStage(GeneratorStage.Generation);
            RunStage(GeneratorStage.PostGeneration);
        }

        protected virtual List<IBatchTask> GetTasksToEnqueue(GeneratorStage stage)
        {
            return GetTasksFromRunState(stage);
        }

        /// <summary>A copy of the state's chain for the stage, every task of it in order (empty for none).</summary>
        protected List<IBatchTask> GetTasksFromRunState(GeneratorStage stage)
        {
            var tasks = new List<IBatchTask>();
            IOrderedBatchTask chain = Chain(stage);
            if (chain != null)
                CloneChain(chain, tasks);
            return tasks;
        }

        /// <summary>The state's chain for the stage, built the first time it is asked for.</summary>
        private IOrderedBatchTask Chain(GeneratorStage stage)
        {
            IOrderedBatchTask chain;
            lock (_chains)
            {
                if (!_chains.TryGetValue(stage, out chain))
                {
                    if (State != null)
                    {
                        if (stage == GeneratorStage.PreGeneration) chain = State.CreateStartupTaskChain();
                        else if (stage == GeneratorStage.Generation) chain = State.CreateParallelTaskChain();
                        else if (stage == GeneratorStage.PostGeneration) chain = State.CreateCleanupTaskChain();
                    }
                    _chains[stage] = chain;
                }
            }
            return chain;
        }

        private static IOrderedBatchTask CloneChain(IOrderedBatchTask task, List<IBatchTask> tasks)
        {
            var contextTask = task as WelririxContextTask;
            IOrderedBatchTask clone = contextTask != null ? contextTask.CreateClone() : task;
            tasks.Add(clone);
            if (contextTask != null)
                foreach (var successor in task.Successors)
                    clone.Successors.Add(CloneChain(successor, tasks));
            return clone;
        }

        /// <summary>A copy of the default context, with a user of its own when cloning is required.</summary>
        protected virtual T CreateContext()
        {
            var user = DefaultContext.User;
            if (RequiresCloning && user != null)
                user = new AccessUser((CDBProvider)user.UsersDefaultProvider.Clone(), user.UserName) { BatchFlags = user.BatchFlags };
            return DefaultContext.Clone(user);
        }

        protected virtual void OnAfterTaskInvoked(object source, WorkerEventArgs e)
        {
        }

        protected virtual void OnTaskError(object source, BatchTaskEventArgs e)
        {
        }

        protected virtual void OnStageFinished(object source, GeneratorEventArgs e)
        {
        }

        /// <summary>Runs one more task at once, on a worker of its own (after a stage, for example).</summary>
        protected void EnqueueTask(IBatchTask task)
        {
            using (var pool = new WorkerPool(1))
            {
                pool.TaskInvoked += HandleTaskInvoked;
                pool.Start();
                pool.EnqueueTask(task);
                pool.Stop();
            }
        }

        private void RunStage(GeneratorStage stage)
        {
            bool repeated = stage == GeneratorStage.Generation;
            int size = repeated ? NumberOfWorkers : 1;
            using (var pool = new WorkerPool(size))
            {
                pool.TaskInvoked += HandleTaskInvoked;
                pool.Start();
                while (true)
                {
                    while (pool.TasksCount >= size)
                        Thread.Sleep(2);

                    var tasks = GetTasksToEnqueue(stage);
                    if (tasks == null || tasks.Count == 0)
                        break;

                    var successors = new HashSet<IBatchTask>(tasks.OfType<IOrderedBatchTask>().SelectMany(t => t.Successors));
                    foreach (var task in tasks.Where(t => !successors.Contains(t)))
                        pool.EnqueueTask(task);

                    if (!repeated)
                        break;
                }
                pool.Stop();
            }
            OnStageFinished(this, new GeneratorEventArgs(stage));
        }

        /// <summary>Takes the finished task's result and raises its after-task event, one task at a time.</summary>
        private void HandleTaskInvoked(object source, WorkerEventArgs e)
        {
            lock (_taskInvoked)
            {
                try
                {
                    LastInvocationResult += e.Task.LastInvocationResult;
                    if (e.Task.LastInvocationResult.HasFailed)
                        OnTaskError(this, new BatchTaskEventArgs(e.Task));
                    OnAfterTaskInvoked(this, e);
                }
                catch (Exception ex)
                {
                    LastInvocationResult += new Result(this, 1, ResultSeverity.Critical, "After " + e.Task.GetType().Name, ex);
                }
            }
        }

        public override string ToString()
        {
            return GetType().Name;
        }
    }
}
