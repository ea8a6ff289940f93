// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Business;

namespace Welririx.Core.BatchManager
{
    /// <summary>The scheduler's task of a schedule: batch flags and a condition that holds the run's progress.</summary>
    public interface ITask
    {
        ComponentBatchFlags BatchFlags { get; set; }
        T GetCondition<T>() where T : new();
        void SetCondition<T>(T condition);
        Result Update();
    }
}
