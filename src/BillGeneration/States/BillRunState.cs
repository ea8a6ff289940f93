using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchManager.Generation.States;

namespace Welririx.Billing.BatchProcesses.BillGeneration.States
{
    /// <summary>
    /// Base for bill run states. A bill run is required, and every chain defaults to null.
    /// </summary>
    public abstract class BillRunState : RunState
    {
        #region Private Members

        private readonly IBillRun _billRun;

        #endregion

        #region Properties

        public IBillRun BillRun
        {
            get { return _billRun; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Throws when billRun is null, so BillRun is never null in derived states.
        /// </summary>
        protected BillRunState(IBillRun billRun)
        {
            if (billRun == null)
            {
                throw new System.ArgumentNullException("billRun", "BillRun is required in this instance.");
            }

            _billRun = billRun;
        }

        #endregion

        public override IOrderedBatchTask CreateStartupTaskChain()
        {
            // override and fill in to retain default behaviour
            return null;
        }

        public override IOrderedBatchTask CreateParallelTaskChain()
        {
            // override and fill in to retain default behaviour
            return null;
        }

        public override IOrderedBatchTask CreateCleanupTaskChain()
        {
            // override and fill in to retain default behaviour
            return null;
        }
    }
}
