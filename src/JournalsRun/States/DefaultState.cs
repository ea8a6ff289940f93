/*
 * Base run state for journal runs: it holds the required journal run and returns null from all
 * three task-chain factories, so a derived state overrides only the chains it uses.
 */
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchManager.Generation.States;
using Welririx.Resources;

namespace Welririx.Billing.BatchProcesses.JournalsRun.States
{
    public abstract class DefaultState : RunState
    {
        private readonly IJournalRun _journal;

        public IJournalRun Journal
        {
            get { return _journal; }
        }

        /// <summary>
        /// Throws ArgumentNullException when journal is null, so Journal is never null once
        /// constructed.
        /// </summary>
        protected DefaultState(IJournalRun journal)
        {
            if (journal == null)
            {
                throw new System.ArgumentNullException("journal", "Journal is required in this instance.");
            }
            _journal = journal;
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
