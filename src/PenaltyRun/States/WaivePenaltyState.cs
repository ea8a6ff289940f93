/*
 * State the generator uses for reversal runs. It matches PenaltyRunState except that each parallel
 * chain starts with a ReversePenaltyTask instead of a PenaltyTask, and startup and cleanup enqueue
 * only a StatisticTask.
 */
using Welririx.Billing.BatchProcesses.PenaltyRun.Tasks;
using Welririx.Core.BatchManager.BatchTasks;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.States
{
    public class WaivePenaltyState : DefaultState
    {
        public WaivePenaltyState(IPenalty penalty) : base(penalty)
        {
        }

        public override IOrderedBatchTask CreateStartupTaskChain()
        {
            EnqueueTask(new StatisticTask());
            return CreateTaskChainFromQueue();
        }

        public override IOrderedBatchTask CreateParallelTaskChain()
        {
            // The reversal task is enqueued ahead of the StatisticTask that follows it.
            EnqueueTask(new ReversePenaltyTask());
            EnqueueTask(new StatisticTask());
            return CreateTaskChainFromQueue();
        }

        public override IOrderedBatchTask CreateCleanupTaskChain()
        {
            EnqueueTask(new StatisticTask());
            return CreateTaskChainFromQueue();
        }
    }
}
