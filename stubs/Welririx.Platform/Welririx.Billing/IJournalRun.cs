// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Scheduling;

namespace Welririx.Billing
{
    /// <summary>A journal run record (BILLING.JOURNALRUN) and its figures.</summary>
    public interface IJournalRun : IJournalRunBase, IComponent
    {
        int JournalRunKey { get; set; }
        Schedule Schedule { get; }
        int CommitNumber { get; }
        DateTime InitiatedDateTime { get; }
        DateTime StartOfRunDateTime { get; }
        DateTime EndOfRunDateTime { get; set; }
        int NumberOfATProcessed { get; set; }
        int NumberOfDTProcessed { get; set; }
        string IsProcessing { get; set; }
        double AverageTransactionsPerMinute { get; set; }
        Result Load();
        Result Update();

        /// <summary>A copy of this run (same key and figures) that works as the given user.</summary>
        IJournalRun CloneJournalRun(IAccessUser user);
    }
}
