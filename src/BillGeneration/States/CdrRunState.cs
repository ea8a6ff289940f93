/*
 * Builds the ordered task chains a bill run executes in its startup, parallel and cleanup phases.
 * Tasks are chosen from the bill run's flags. Each phase enqueues its tasks and turns the queue
 * into a chain ending with a StatisticTask.
 */
using Welririx.Billing.BatchProcesses.BillGeneration.Tasks;
using Welririx.Core.BatchManager.BatchTasks;

namespace Welririx.Billing.BatchProcesses.BillGeneration.States
{
    public class CdrRunState : BillRunState
    {
        public CdrRunState( IBillRun billRun ) : base( billRun )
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

            // A run that is already calculated, and is posting or refreshing, loads saved bills
            // instead of calculating them again.
            if ( BillRun.IsCalculated && !BillRun.IsCalculating )
            {
                if ( BillRun.IsPosting || BillRun.IsRefreshBillBalances || BillRun.IsRefreshBillMailToInfo )
                {
                    EnqueueTask( new LoadBillsTask() );
                    isLoadingCalculatedBills = true;
                }
            }

            // Otherwise bills are calculated, then saved, before any posting.
            if ( !isLoadingCalculatedBills )
            {
                // task must be enqueued in order
                EnqueueTask(new CalculateBillTask());
                EnqueueTask( new SaveAccountBillTask() );
            }

            if ( BillRun.IsPosting )
            {
                EnqueueTask( new PostBillTask() );
            }

            // Rebates need both posting and the rebate feature switch, and they follow posting.
            if (BillRun.IsPosting && BillGenerationContext.FeatureSwitches.IsActivated( BillingFeatureSwitches.RebateGeneration ) )
            {
                EnqueueTask(new RebateBillTask());
            }

            // Refresh follows posting, or runs on a calculated run when balances or mail-to info
            // are refreshed.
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
