/*
 * Base for run-statistics writers: updates from concurrent callers are serialised by locking on
 * the run component given at construction. The result is asserted only after the lock is released.
 */
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.Statistics
{
	public abstract class BaseAccountStatistics : IAccountStatistics
	{
		protected int TotalAccounts;

	    private readonly IComponent _runComponent;

		protected IComponent RunComponent
		{
			get { return _runComponent; }
		}

		protected BaseAccountStatistics(IComponent runComponent)
		{
			_runComponent = runComponent;
		}

		public void UpdateStatistics(DelinquencyStatisticsContext context)
		{
			Result result = Result.Success;
			lock (_runComponent)
			{
                result += Update(context);
			}
			result.Assert();
		}

		public void IncrementTotalAccounts(IAccessUser accessUser, int value)
		{
			Result result = Result.Success;
			lock (_runComponent)
			{
				// Assigned inside the lock so UpdateTotal reads this call's value; the subclass
				// adds it to the stored total.
				TotalAccounts = value;
                result += UpdateTotal(accessUser);
			}
			result.Assert();
		}

		protected abstract Result Update(DelinquencyStatisticsContext context);
		protected abstract Result UpdateTotal(IAccessUser accessUser);
	}
}
