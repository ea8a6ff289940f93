// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A collections (or lien) run record (BILLING.COLLECTIONSRUN) with its criteria and figures.</summary>
    public interface ICollectionsRun : IComponent
    {
        int CollectionsRunKey { get; set; }
        CollectionsProcessType ProcessingType { get; set; }
        int CommitNumber { get; set; }
        IDelinquencyRunCriteria DelinquencyRunCriteria { get; }
        string CollectionsStatus { get; set; }
        IList<long> LineItems { get; }
        IDelinquencyHistory DelinquencyHistory { get; set; }
        bool IsNSFReversal { get; set; }
        bool IsCollectionsExecutesLienProcess { get; set; }
        int AccountDelinquencyKey { get; set; }
        DateTime CompletedDateTime { get; set; }
        int NumberOfExceptions { get; set; }
        int CollectionsAccountsProcessed { get; set; }
        int LienAccountsProcessed { get; set; }
        int AccountsProcessed { get; set; }
        Result LoadByKey();
        Result Update();
    }
}
