using Welririx.Billing.BillingCommon;
using Welririx.Core.BatchManager.BatchTasks;

namespace Welririx.Billing.BatchProcesses.JournalsRun.Tasks
{
    /// <summary>
    /// task specific for journals generation
    /// </summary>
    public abstract class JournalsRunTask : WelririxContextTask
    {
        /// <summary>
        /// Used by task chains created before any batch exists; the generator sets the context
        /// later.
        /// </summary>
        protected JournalsRunTask()
        {
        }

        protected JournalsRunTask(JournalsContext context)
            : base(context)
        {
        }

        /// <summary>
        /// Journals context
        /// </summary>
        public new JournalsContext Context
        {
            get { return (JournalsContext)base.Context;}
        }

        /// <summary>
        /// Publishes the completion of this task and its elapsed time to the process log
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        public override void OnAfterInvoke(object source, BatchTaskEventArgs e)
        {
            // Logs before the base handler runs, so the elapsed time excludes any base completion
            // work.
            ProcessLog.Publish(this, Description + " completed in " + GetElapsedTime());
            base.OnAfterInvoke(source, e);
        }

    }
}
