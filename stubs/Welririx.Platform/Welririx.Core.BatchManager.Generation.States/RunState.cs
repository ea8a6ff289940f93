// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using Welririx.Core.BatchManager.BatchTasks;

namespace Welririx.Core.BatchManager.Generation.States
{
    /// <summary>
    /// Says which tasks each stage runs: startup (before generation), parallel (each work
    /// package of the generation) and cleanup (after it). A null chain means no work.
    /// </summary>
    public abstract class RunState
    {
        private readonly Queue<IBatchTask> _queue = new Queue<IBatchTask>();

        public abstract IOrderedBatchTask CreateStartupTaskChain();
        public abstract IOrderedBatchTask CreateParallelTaskChain();
        public abstract IOrderedBatchTask CreateCleanupTaskChain();

        public void EnqueueTask(IBatchTask task)
        {
            _queue.Enqueue(task);
        }

        /// <summary>Links the queued tasks, each to the next, and returns the first (null for none).</summary>
        public IOrderedBatchTask CreateTaskChainFromQueue()
        {
            IOrderedBatchTask first = null, last = null;
            while (_queue.Count > 0)
            {
                var task = (IOrderedBatchTask)_queue.Dequeue();
                if (first == null) first = task;
                else last.Successors.Add(task);
                last = task;
            }
            return first;
        }
    }
}
