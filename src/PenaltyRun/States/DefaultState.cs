/*
 * Base for the penalty run states: it requires a penalty and keeps it. It builds no task chain for
 * startup, parallel work or cleanup until a subclass overrides those methods.
 */
using System;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchManager.Generation.States;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.States
{
    public abstract class DefaultState : RunState
    {
        private readonly IPenalty _penalty;

        public IPenalty Penalty
        {
            get { return _penalty; }
        }

        /// <summary>
        /// The check runs at construction, so no state can exist without a penalty.
        /// </summary>
        protected DefaultState(IPenalty penalty)
        {
            if (penalty == null)
            {
                throw new ArgumentNullException("penalty", "Penalty is required in this instance.");
            }
            _penalty = penalty;
        }

        public override IOrderedBatchTask CreateStartupTaskChain()
        {
            return null;
        }

        public override IOrderedBatchTask CreateParallelTaskChain()
        {
            return null;
        }

        public override IOrderedBatchTask CreateCleanupTaskChain()
        {
            return null;
        }
    }
}
