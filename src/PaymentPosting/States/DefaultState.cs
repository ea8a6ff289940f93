using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchManager.Generation.States;

using Welririx.Billing.BatchProcesses.PaymentPosting.Tasks;

using Welririx.Billing.BatchProcesses.PaymentPosting;

namespace Welririx.Billing.BatchProcesses.PaymentPosting.States
{
    /// <summary>
    /// Default payment posting run state.
    /// </summary>
    public class DefaultState : RunState
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultState"/> class.
        /// </summary>
        public DefaultState()
        {
        }

        /// <summary>
        /// Return a Chain of Task for any startup Task that needs to happen
        /// before Payment Posting work is to occur.
        /// </summary>
        /// <returns></returns>
        public override IOrderedBatchTask CreateStartupTaskChain()
        {
            // Null means this run has no startup stage.
            return null; //no startup task
        }

        /// <summary>
        /// Create a chain of task that can be executed in parallel.
        /// </summary>
        /// <returns></returns>
        public override IOrderedBatchTask CreateParallelTaskChain()
        {
            // Enque tasks
            EnqueueTask(new PaymentPostingTask());
            // Create the chain
            return CreateTaskChainFromQueue();
        }

        /// <summary>
        /// Return a Chain of Task that can do any cleanups pertaining 
        /// to Payment Posting task that needs to be done after task have completed.
        /// </summary>
        /// <returns></returns>
        public override IOrderedBatchTask CreateCleanupTaskChain()
        {
            // Null means this run has no cleanup stage.
            return null; //no cleanup task
        }
    }
}
