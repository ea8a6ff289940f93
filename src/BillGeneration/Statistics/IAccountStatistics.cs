/*
 * Declares the phase markers and the counter contract for bill run statistics. The counters are
 * accounts considered, accounts processed and bills in exception, each raised through its own
 * Increment method. It also holds per-activity timing entries keyed by activity type, a completion
 * flag, time taken before a resume, and a log of phase statuses that can be read back as an array
 * and cleared.
 */
using System;
using System.Collections.Generic;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Statistics
{
	/// <summary>
	/// Phase status values logged during a bill run
	/// </summary>
    public enum BillRunPhaseStatus 
    { 
        BillRunProcessingStart,
        BillRunProcessingEnd,
        InitializationPhaseEnd,
        GeneratePhaseEnd,
        PostingEnd,
        RefreshBillBalancesEnd,
        RefreshBillMailInfoEnd,
        FinalizeAccountsEnd,
        OutputEnd
    }

	/// <summary>
	/// Defines the account bill generation statistics
	/// </summary>
	public interface IAccountStatistics
	{
		int TotalAccountsConsidered { get; }

		int TotalAccountsProcessed { get; }

		int TotalBillsInException { get; }

		IDictionary<BillRunActivityType, BillRunActivity> ActivityEntries { get; }

		bool IsComplete { get; set; }

		double TimeTakenBeforeResume { get; set; }

		void IncrementTotalAccountsConsidered(int value);

		void IncrementAccountsProcessed(int value);

		void IncrementBillsInException(int value);

		void ManageActivity(DateTime start, DateTime stop, BillRunActivityType activity);

        void LogPhaseStatus(BillRunPhaseStatus status);

        BillRunPhaseStatus[] GetPhaseStatusLog();

        void ClearPhaseStatusLog();

        bool ActivityExists(BillRunActivityType activity);
    }
}
