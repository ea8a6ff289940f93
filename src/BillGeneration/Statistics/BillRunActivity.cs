using System;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Statistics
{
	/// <summary>
	/// One activity of a bill run as it is tracked in memory; StatisticTask writes it to
	/// BILLING.BILLRUNACTIVITY, inserting it the first time and updating it afterwards.
	/// </summary>
	public class BillRunActivity
	{
		public BillRunActivity(BillRunActivityType activityType)
		{
			ActivityType = activityType;
			StartDateTime = NullDefault.DateTimeDefault;
			StopDateTime = NullDefault.DateTimeDefault;
		}

		public BillRunActivityType ActivityType { get; private set; }

		public DateTime StartDateTime { get; set; }

		public DateTime StopDateTime { get; set; }

		/// <summary>
		/// True once the row has been inserted.
		/// </summary>
		public bool IsUpdate { get; set; }
	}
}
