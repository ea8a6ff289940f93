/*
 * Counters for a penalty run: accounts considered and processed, bills in exception, and a running
 * penalty amount, each raised through an Increment method, together with settable start and stop
 * times and a completion flag.
 */
using System;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Statistics
{
    /// <summary>
    /// Defines the  account penalty generation statistics
    /// </summary>
    public interface IAccountStatistics
    {
        int TotalAccountsConsidered { get; }

        int TotalAccountsProcessed { get; }

        int TotalBillsInException { get; }

        bool IsComplete { get; set; }

        DateTime StartDateTime { get; set; }

        DateTime StopDateTime { get; set; }
        
        decimal PenaltyTotalAmount { get; }
        
        void IncrementTotalAccountsConsidered(int value);

        void IncrementAccountsProcessed(int value);

        void IncrementBillsInException(int value);

        void IncrementPenaltyTotal(decimal newPenaltyTotal);
    }
}
