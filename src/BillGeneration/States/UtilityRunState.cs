/*
 * Chooses which bill tasks a Utility run performs in its startup, parallel and cleanup phases,
 * from the run's flags and two billing feature switches. Each Create method enqueues tasks, turns
 * the queue into an ordered chain and ends it with a StatisticTask. Compared with the Interim
 * chains, it adds a recalculation step at startup; service initialization, budget billing and
 * rebates in the parallel chain; and account finalization in cleanup when posting.
 */
using Welririx.Billing.BatchProcesses.BillGeneration.Tasks;
using Welririx.Core.BatchManager.BatchTasks;

namespace Welririx.Billing.BatchProcesses.BillGeneration.States
{
    /// <summary>
    /// Builds the task chains of a Utility bill run from the bill run flags. Tasks run in the
    /// order they are enqueued.
    /// </summary>
    public class UtilityRunState : BillRunState
    {
        public UtilityRunState( IBillRun billRun ) : base( billRun )
        {
        }

        public override IOrderedBatchTask CreateStartupTaskChain()
        {
            // A recalculation first runs ReCalculateBillTask at startup; the parallel chain then
            // skips InitializeServiceBillTask for the same flag.
            if ( BillRun.IsReCalculate )
            {
                EnqueueTask( new ReCalculateBillTask() );
            }

            EnqueueTask( new StatisticTask() );
            return CreateTaskChainFromQueue();
        }

        public override IOrderedBatchTask CreateParallelTaskChain()
        {
            var isLoadingCalculatedBills = false;

            // Stored bills are loaded instead of recalculated only when calculation has finished
            // and posting or a refresh is asked for. Otherwise the bills are calculated and saved
            // again, for example on a calculated run with none of those flags.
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
                // A recalculation bills the activities of the run's bills again, so it adds none.
                if ( !BillRun.IsReCalculate )
                {
                    EnqueueTask( new InitializeServiceBillTask() );
                }
                EnqueueTask( new CalculateBillTask() );
                if ( BillGenerationContext.FeatureSwitches.IsActivated( BillingFeatureSwitches.BudgetBilling ) )
                {
                    EnqueueTask( new BudgetBillingTask() );
                }
                EnqueueTask( new SaveAccountBillTask() );
            }

            if ( BillRun.IsPosting )
            {
                EnqueueTask( new PostBillTask() );
            }

            // Rebates need both posting and the RebateGeneration switch, and they run after
            // PostBillTask.
            if ( BillRun.IsPosting && BillGenerationContext.FeatureSwitches.IsActivated( BillingFeatureSwitches.RebateGeneration ) )
            {
                EnqueueTask( new RebateBillTask() );
            }

            if ( BillRun.IsPosting || ( BillRun.IsCalculated && ( BillRun.IsRefreshBillBalances || BillRun.IsRefreshBillMailToInfo ) ) )
            {
                EnqueueTask( new RefreshBillTask() );
            }

            EnqueueTask( new StatisticTask() );

            return CreateTaskChainFromQueue();
        }

        public override IOrderedBatchTask CreateCleanupTaskChain()
        {
            if ( BillRun.IsPosting )
            {
                EnqueueTask( new FinalizeAccountsTask() );
            }

            if ( BillRun.IsOutputting )
            {
                EnqueueTask( new OutputBillTask() );
            }

            EnqueueTask( new StatisticTask() );
            return CreateTaskChainFromQueue();
        }
    }
}
