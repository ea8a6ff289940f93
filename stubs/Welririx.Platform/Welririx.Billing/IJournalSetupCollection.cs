// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>The journal setups (BILLING.JOURNALSETUP); each item is an IJournalSetup.</summary>
    public interface IJournalSetupCollection : IComponent
    {
        /// <summary>The most setups Load reads; 0 reads them all.</summary>
        int MaxRecords { get; set; }
        int Count { get; }
        object this[int index] { get; }
        Result Load();
    }
}
