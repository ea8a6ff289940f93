/*
 * Default run state for direct debit batches: the startup and cleanup chain builders return null,
 * while the parallel chain is built from a queue holding a single DirectDebitTask, enqueued before
 * the chain is created.
 */
using Welririx.Core.BatchManager.Generation.States;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Billing.BatchProcesses.DirectDebit.Tasks;

namespace Welririx.Billing.BatchProcesses.DirectDebit.States
{
    class DefaultState : RunState
    {
        public DefaultState()
        {
        }

        public override IOrderedBatchTask CreateStartupTaskChain()
        {
            return null;
        }

        public override IOrderedBatchTask CreateParallelTaskChain()
        {
            EnqueueTask(new DirectDebitTask());

            return CreateTaskChainFromQueue();
        }

        public override IOrderedBatchTask CreateCleanupTaskChain()
        {
            return null;
        }
    }
}
