// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;

namespace Welririx.Core.BatchManager.BatchTasks
{
    /// <summary>A task of a chain: its successors run after it, in order, on the same worker.</summary>
    public interface IOrderedBatchTask : IBatchTask
    {
        List<IOrderedBatchTask> Successors { get; }

        /// <summary>Raised by the task while it works, when it has progress to report.</summary>
        event System.EventHandler<BatchTaskProgressEventArgs> ProgressChanged;
    }
}
