// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core.BatchManager.BatchTasks;

namespace Welririx.Core.BatchManager
{
    public class WorkerEventArgs : EventArgs
    {
        public WorkerEventArgs(Worker worker, IBatchTask task)
        {
            Worker = worker;
            Task = task;
        }

        public Worker Worker { get; private set; }
        public IBatchTask Task { get; private set; }
    }
}
