namespace Welririx.Billing.BatchProcesses.JournalsRun
{
    /// <summary>
    /// Phase status values used for the Journal Run statistics.
    /// </summary>
    public enum JournalRunPhaseStatus
    {
        JournalRunProcessingAT,
        JournalRunProcessingDT,
        /// <summary>
        /// Logged when the journal run finds no further transactions.
        /// </summary>
        NoMoreTransactions
    }
}
