using Welririx.Core;
using Welririx.Core.Security;
using Welririx.Resources.RateTable;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{
    /// <summary>
    /// Base for actions whose charge amount is calculated through the rate table
    /// </summary>
    public abstract class OOCBasedDelinquencyAction : DelinquencyActionBase
    {
        private IProcessUtility _processUtility;

        /// <summary>
        /// The utility used to calculate charges
        /// </summary>
        public IProcessUtility ProcessUtility
        {
            get { return _processUtility; }
        }

        /// <summary>
        /// Creates a rate-table process utility for the current user. Deposit and one-off actions
        /// use it to price their charges.
        /// </summary>
        protected OOCBasedDelinquencyAction(Milestone milestone, PerformDMSActionType performOn, int displayOrder, IEventHandler conditionFormula)
            : base(milestone, performOn, displayOrder, conditionFormula)
        {
            // Always true in the constructor, since the field has not yet been assigned.
            if (_processUtility == null)
            {
                _processUtility = new Welririx.Resources.RateTable.ProcessUtility(UserSecurityService.CurrentUser);
            }
        }
    }
}
