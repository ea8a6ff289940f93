/*
 * State for ordinary penalty runs. Startup and cleanup enqueue only a StatisticTask, and each
 * parallel chain holds a PenaltyTask and then a StatisticTask. Each factory enqueues its tasks and
 * then builds the chain from the queue.
 */
using Welririx.Billing.BatchProcesses.PenaltyRun.Tasks;
using Welririx.Core.BatchManager.BatchTasks;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.States
{
    public class PenaltyRunState : DefaultState
    {
        public PenaltyRunState(IPenalty penalty) : base(penalty)
        {
        }

        public override IOrderedBatchTask CreateStartupTaskChain()
        {
            EnqueueTask(new StatisticTask());
            return CreateTaskChainFromQueue();
        }

        public override IOrderedBatchTask CreateParallelTaskChain()
        {
            // The PenaltyTask is enqueued before the StatisticTask that follows it.
            EnqueueTask(new PenaltyTask());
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
