// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;

namespace Welririx.Core.BatchManager.BatchTasks
{
    /// <summary>A unit of work that a worker invokes.</summary>
    public interface IBatchTask
    {
        Result LastInvocationResult { get; }
        bool IsHalting { get; }
        void Invoke();
        void OnAfterInvoke(object source, BatchTaskEventArgs e);
        void OnHalt(object source, BatchTaskEventArgs e);
        void Halt();
    }
}
