// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Welririx.Core.BatchManager.BatchTasks;

namespace Welririx.Core.BatchManager
{
    /// <summary>A fixed number of worker threads that invoke queued tasks in turn.</summary>
    public class WorkerPool : IDisposable
    {
        private readonly BlockingCollection<IBatchTask> _queue = new BlockingCollection<IBatchTask>();
        private readonly List<Thread> _threads = new List<Thread>();
        private readonly int _size;
        private int _pending;

        public WorkerPool(int numberOfWorkers)
        {
            _size = numberOfWorkers < 1 ? 1 : numberOfWorkers;
        }

        /// <summary>Raised on the worker's thread after each task.</summary>
        public event EventHandler<WorkerEventArgs> TaskInvoked;

        public int Size { get { return _size; } }

        /// <summary>Tasks queued or running.</summary>
        public int TasksCount { get { return Volatile.Read(ref _pending); } }

        public void Start()
        {
            for (int i = 0; i < _size; i++)
            {
                var worker = new Worker(this);
                var thread = new Thread(() =>
                {
                    foreach (var task in _queue.GetConsumingEnumerable())
                    {
                        try
                        {
                            worker.InvokeTask(task);
                        }
                        finally
                        {
                            Interlocked.Decrement(ref _pending);
                        }
                    }
                }) { IsBackground = true, Name = "Worker " + (i + 1) };
                _threads.Add(thread);
                thread.Start();
            }
        }

        public void EnqueueTask(IBatchTask task)
        {
            Interlocked.Increment(ref _pending);
            _queue.Add(task);
        }

        /// <summary>Lets the queued tasks finish, then ends the threads.</summary>
        public void Stop()
        {
            if (!_queue.IsAddingCompleted)
                _queue.CompleteAdding();
            foreach (var thread in _threads)
                thread.Join();
            _threads.Clear();
        }

        internal void RaiseTaskInvoked(Worker worker, IBatchTask task)
        {
            var handler = TaskInvoked;
            if (handler != null)
                handler(this, new WorkerEventArgs(worker, task));
        }

        public void Dispose()
        {
            Stop();
            _queue.Dispose();
        }
    }
}
