// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Core.BatchManager.BatchTasks
{
    public class BatchTaskProgressEventArgs : EventArgs
    {
        public BatchTaskProgressEventArgs(IBatchTask task)
        {
            Task = task;
        }

        public IBatchTask Task { get; private set; }
    }
}
