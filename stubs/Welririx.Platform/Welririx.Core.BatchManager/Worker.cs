// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.Security;

namespace Welririx.Core.BatchManager
{
    /// <summary>
    /// Invokes tasks on its thread: a task, its OnAfterInvoke, the pool's after-task handler, then
    /// its successors in order (each given the task's context if it has none). A failed or
    /// throwing task stops its chain.
    /// </summary>
    public class Worker
    {
        private readonly WorkerPool _pool;

        internal Worker(WorkerPool pool)
        {
            _pool = pool;
        }

        public void InvokeTask(IBatchTask task)
        {
            var contextTask = task as WelririxContextTask;
            if (contextTask != null && contextTask.User != null)
                UserSecurityService.CurrentUser = contextTask.User;

            try
            {
                if (contextTask != null) contextTask.OnBeforeInvoke();
                task.Invoke();
                task.OnAfterInvoke(this, new BatchTaskEventArgs(task));
            }
            catch (Exception e)
            {
                if (contextTask == null) throw;
                contextTask.LastInvocationResult += new Result(task, 1, ResultSeverity.Critical, e.Message, e);
            }

            _pool.RaiseTaskInvoked(this, task);

            var ordered = task as IOrderedBatchTask;
            if (ordered == null || task.LastInvocationResult.HasFailed || task.IsHalting)
                return;

            foreach (var successor in ordered.Successors.ToArray())
            {
                var next = successor as WelririxContextTask;
                if (next != null && next.Context == null && contextTask != null)
                    next.Context = contextTask.Context;
                InvokeTask(successor);
                if (successor.LastInvocationResult.HasFailed)
                    break;
            }
        }
    }
}
