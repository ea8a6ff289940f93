using System;
using System.Collections.Generic;
using System.Threading;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Statistics
{
	/// <summary>
	/// Run-wide statistics shared by all workers. Counters are updated with Interlocked; the
	/// activity entries are guarded by locking the dictionary itself (StatisticTask locks the
	/// same object while it walks them), the phase log by its own lock.
	/// </summary>
	public class AccountStatistics : IAccountStatistics
	{
		private readonly Dictionary<BillRunActivityType, BillRunActivity> _activityEntries = new Dictionary<BillRunActivityType, BillRunActivity>();
		private readonly Queue<BillRunPhaseStatus> _phaseStatusLog = new Queue<BillRunPhaseStatus>();
		private int _totalAccountsConsidered;
		private int _totalAccountsProcessed;
		private int _totalBillsInException;

		public int TotalAccountsConsidered
		{
			get { return _totalAccountsConsidered; }
		}

		public int TotalAccountsProcessed
		{
			get { return _totalAccountsProcessed; }
		}

		public int TotalBillsInException
		{
			get { return _totalBillsInException; }
		}

		public IDictionary<BillRunActivityType, BillRunActivity> ActivityEntries
		{
			get { return _activityEntries; }
		}

		public bool IsComplete { get; set; }

		public double TimeTakenBeforeResume { get; set; }

		public void IncrementTotalAccountsConsidered(int value)
		{
			Interlocked.Add(ref _totalAccountsConsidered, value);
		}

		public void IncrementAccountsProcessed(int value)
		{
			Interlocked.Add(ref _totalAccountsProcessed, value);
		}

		public void IncrementBillsInException(int value)
		{
			Interlocked.Add(ref _totalBillsInException, value);
		}

		/// <summary>
		/// Creates the entry when it is absent, then sets only the dates that are not the default:
		/// (start, default) opens an activity, (default, stop) closes it.
		/// </summary>
		public void ManageActivity(DateTime start, DateTime stop, BillRunActivityType activity)
		{
			lock (_activityEntries)
			{
				BillRunActivity entry;
				if (!_activityEntries.TryGetValue(activity, out entry))
				{
					entry = new BillRunActivity(activity);
					_activityEntries.Add(activity, entry);
				}

				if (start != NullDefault.DateTimeDefault)
					entry.StartDateTime = start;
				if (stop != NullDefault.DateTimeDefault)
					entry.StopDateTime = stop;
			}
		}

		public void LogPhaseStatus(BillRunPhaseStatus status)
		{
			lock (_phaseStatusLog)
			{
				_phaseStatusLog.Enqueue(status);
			}
		}

		public BillRunPhaseStatus[] GetPhaseStatusLog()
		{
			lock (_phaseStatusLog)
			{
				return _phaseStatusLog.ToArray();
			}
		}

		public void ClearPhaseStatusLog()
		{
			lock (_phaseStatusLog)
			{
				_phaseStatusLog.Clear();
			}
		}

		public bool ActivityExists(BillRunActivityType activity)
		{
			lock (_activityEntries)
			{
				return _activityEntries.ContainsKey(activity);
			}
		}
	}
}
