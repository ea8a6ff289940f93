/*
 * Hands out delinquency account batches one call at a time, and exposes flags for more records and
 * loaded state, the run criteria and the statistics.
 */
using Welririx.Billing.BatchProcesses.DelinquencyRun.Statistics;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement
{
	public interface IAccountManager
	{
		bool HasMoreRecords { get; }
        bool IsLoaded { get; }

		IAccountBatch GetNextBatch(DelinquencyContext context);
		IDelinquencyRunCriteria DelinquencyRunCriteria { get; }
		IAccountStatistics AccountStatistics { get; }
	}
}
