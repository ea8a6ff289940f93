// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchManager.Generation.Context;

namespace Welririx.Core.BatchManager.BatchTasks
{
    /// <summary>
    /// A task that works in a generation context. A worker calls Invoke, then OnAfterInvoke, then
    /// the successors; LastInvocationResult carries the outcome.
    /// </summary>
    public abstract class WelririxContextTask : IOrderedBatchTask
    {
        private readonly Stopwatch _watch = new Stopwatch();

        protected WelririxContextTask()
        {
            LastInvocationResult = Result.Success;
            Successors = new List<IOrderedBatchTask>();
        }

        protected WelririxContextTask(IGenerationContext context)
            : this()
        {
            Context = context;
        }

        public IGenerationContext Context { get; set; }

        public IAccessUser User { get { return Context == null ? null : Context.User; } }

        public Result LastInvocationResult { get; set; }

        public List<IOrderedBatchTask> Successors { get; internal set; }

        public bool IsHalting { get; private set; }

        public DateTime TaskStarted { get; private set; }

        public virtual string Description { get { return GetType().Name; } }

        public event EventHandler<BatchTaskProgressEventArgs> ProgressChanged;

        public abstract void Invoke();

        /// <summary>Raises ProgressChanged for this task.</summary>
        protected void InternalOnProgressChanged(object sender, BatchTaskProgressEventArgs e)
        {
            var handler = ProgressChanged;
            if (handler != null)
                handler(sender, e);
        }

        /// <summary>Called by the worker before Invoke.</summary>
        public virtual void OnBeforeInvoke()
        {
            TaskStarted = DateTime.Now;
            _watch.Restart();
        }

        public virtual void OnAfterInvoke(object source, BatchTaskEventArgs e)
        {
            _watch.Stop();
        }

        public void Halt()
        {
            IsHalting = true;
            OnHalt(this, new BatchTaskEventArgs(this));
        }

        public virtual void OnHalt(object source, BatchTaskEventArgs e)
        {
        }

        public string GetElapsedTime()
        {
            return _watch.Elapsed.ToString();
        }

        /// <summary>
        /// A fresh copy of this task for one work package: made with its parameterless
        /// constructor where it has one, keeping the context it was given.
        /// </summary>
        public virtual WelririxContextTask CreateClone()
        {
            WelririxContextTask clone;
            try
            {
                clone = (WelririxContextTask)Activator.CreateInstance(GetType(), true);
            }
            catch (MissingMethodException)
            {
                clone = (WelririxContextTask)MemberwiseClone();
            }
            clone.Context = Context;
            clone.LastInvocationResult = Result.Success;
            clone.Successors = new List<IOrderedBatchTask>();
            return clone;
        }
    }
}
