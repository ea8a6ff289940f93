// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Scheduling;

namespace Welririx.Billing
{
    /// <summary>A direct-debit run record (BILLING.DIRECTDEBITRUN): its criteria and its figures.</summary>
    public interface IDirectDebitRun : IComponent
    {
        int DirectDebitRunKey { get; set; }
        bool IsLoaded { get; }
        Result LoadByKey();
        Result Update();
        CDBProvider GetProvider();
        Result BeginTransaction(string name);
        Result CommitTransaction(string name);
        Result RollBackTransaction(string name);

        Schedule Schedule { get; }
        IBillType BillType { get; }
        IBillRun BillRun { get; }
        IBillingCycle BillingCycle { get; }
        DateTime ExtractThroughDate { get; set; }
        bool CreateACHFile { get; set; }
        bool IsReRun { get; set; }

        int NumberOfBills { get; set; }
        int PreNoteBankAccountCount { get; set; }
        string ACHFileName { get; set; }
        int NumberOfAccounts { get; set; }
        int NumberOfACHEntries { get; set; }
        decimal ACHEntryAmount { get; set; }
        int PaymentBatchCount { get; set; }
    }
}
