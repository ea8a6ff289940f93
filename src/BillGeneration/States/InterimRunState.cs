/*
 * Chooses which bill tasks an Interim run performs in its startup, parallel and cleanup phases,
 * from the run's flags. Each Create method enqueues tasks and turns the queue into an ordered
 * chain, and every chain ends with a StatisticTask. The parallel chain either loads bills already
 * calculated or calculates and saves them again, then posts and refreshes as the flags ask.
 */
using Welririx.Billing.BatchProcesses.BillGeneration.Tasks;
using Welririx.Core.BatchManager.BatchTasks;

namespace Welririx.Billing.BatchProcesses.BillGeneration.States
{
    /// <summary>
    /// Builds the task chains of an Interim bill run from the bill run flags. Tasks run in the
    /// order they are enqueued.
    /// </summary>
    public class InterimRunState : BillRunState
    {
        public InterimRunState( IBillRun billRun ) : base( billRun )
        {
        }

        public override IOrderedBatchTask CreateStartupTaskChain()
        {
            EnqueueTask( new StatisticTask() );
            return CreateTaskChainFromQueue();
        }

        public override IOrderedBatchTask CreateParallelTaskChain()
        {
            var isLoadingCalculatedBills = false;

            // Stored bills are reused only when calculation has finished and follow-on work is
            // asked for. A run that is calculated, not calculating and posting loads its bills. A
            // calculated run with no posting or refresh flag falls through and is calculated
            // again.
            if ( BillRun.IsCalculated && !BillRun.IsCalculating )
            {
                if ( BillRun.IsPosting || BillRun.IsRefreshBillBalances || BillRun.IsRefreshBillMailToInfo )
                {
                    EnqueueTask( new LoadBillsTask() );
                    isLoadingCalculatedBills = true;
                }
            }

            if ( !isLoadingCalculatedBills )
            {
                EnqueueTask( new CalculateBillTask() );
                EnqueueTask( new SaveAccountBillTask() );
            }

            if ( BillRun.IsPosting )
            {
                EnqueueTask( new PostBillTask() );
            }

            // The refresh runs after posting, or on a calculated run that asks for refreshed
            // balances or mail-to details.
            if ( BillRun.IsPosting || ( BillRun.IsCalculated && ( BillRun.IsRefreshBillBalances || BillRun.IsRefreshBillMailToInfo ) ) )
            {
                EnqueueTask( new RefreshBillTask() );
            }

            EnqueueTask( new StatisticTask() );

            return CreateTaskChainFromQueue();
        }

        public override IOrderedBatchTask CreateCleanupTaskChain()
        {
            if ( BillRun.IsOutputting )
            {
                EnqueueTask( new OutputBillTask() );
            }

            EnqueueTask( new StatisticTask() );
            return CreateTaskChainFromQueue();
        }
    }
}
