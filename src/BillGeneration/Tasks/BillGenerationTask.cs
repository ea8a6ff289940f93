using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Core.BatchManager.BatchTasks;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Tasks
{
    /// <summary>
    /// Base of the tasks that work on one batch of accounts. The run state holds a parameterless
    /// instance that is cloned per batch; the generator then sets the Context and the batch
    /// (Accounts).
    /// </summary>
    public abstract class BillGenerationTask : WelririxContextTask
    {
        /// <summary>
        /// Parameterless c'tor required to deserialize this object properly.
        /// </summary>
        protected BillGenerationTask()
        {
        }

        protected BillGenerationTask(BillGenerationContext context, AccountList accounts)
            : base(context)
        {
            Accounts = accounts;
        }

        /// <summary>
        /// The batch of accounts this task works on.
        /// </summary>
        public AccountList Accounts { get; set; }

        public new BillGenerationContext Context
        {
            get { return base.Context as BillGenerationContext; }
            set { base.Context = value; }
        }
    }
}
