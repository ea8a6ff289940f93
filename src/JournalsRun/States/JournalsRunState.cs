/*
 * Run state whose parallel chain is a new CreateJournalsTask on each call; the startup and cleanup
 * chains stay null from DefaultState.
 */
using Welririx.Billing.BatchProcesses.JournalsRun.Tasks;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Resources;

namespace Welririx.Billing.BatchProcesses.JournalsRun.States
{
    public class JournalsRunState : DefaultState
    {
        public JournalsRunState(IJournalRun journal) : base(journal) { }

        public override IOrderedBatchTask CreateParallelTaskChain()
        {
            return new CreateJournalsTask();
        }
    }
}
