// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Scheduling;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;

namespace Welririx.Billing
{
    /// <summary>A bill run record (BILLING.BILLRUN): its settings, flags and figures.</summary>
    public interface IBillRun : IBillRunBase, IComponent
    {
        IAccessUser UserInfo { get; set; }
        int CommitNumber { get; }
        int NumberOfBillsInRun { get; set; }
        double RunAverageBPM { get; set; }
        int NumberOfExceptions { get; set; }
        int TotalNumberOfBills { get; set; }
        decimal PrincipalTotal { get; set; }
        IBillRunBills Bills { get; }
        bool IsPosted { get; set; }
        bool IsCalculated { get; set; }
        bool IsCalculating { get; set; }
        bool IsPosting { get; set; }
        bool IsOutputting { get; set; }
        bool IsRefreshBillBalances { get; set; }
        bool IsRefreshBillMailToInfo { get; set; }
        bool IsPreselected { get; }
        bool IsReCalculate { get; }
        bool IsCancelReBill { get; }
        bool IsInitializePhase { get; set; }
        bool IsProcessing { get; set; }
        bool IsResumeMode { get; set; }
        bool IsAbortPosting { get; set; }
        bool IsSQLServer { get; }
        bool WasSecondStepPosted { get; }
        bool NoReadyToBillException { get; }
        bool NoServicesToBillException { get; }
        bool IsWaterLicensed { get; }
        bool IsSewerLicensed { get; }
        bool IsStormLicensed { get; }
        bool HasAssetLicense(ServiceDefinitionAssetType assetType);
        ListDictionary FrequencyInfo { get; }
        DateTime BillGenerateDate { get; set; }
        DateTime BillDate { get; }
        DateTime DueDate { get; }
        DateTime ReversedBillPostedDateTime { get; }
        int ReversedBillKey { get; }
        ICodeValue BillingCycle { get; }
        ICodeValue AccountArea { get; }
        ICodeValue AccountClass { get; }
        ICodeValue BillingStatus { get; }
        IRoute Route { get; }
        Schedule Schedule { get; }
        List<int> SelectedAccounts { get; set; }
        IBillRun CloneBillRun(IAccessUser user);
        CDBProvider GetProvider();
        DateTime GetBillGenerationsContextDate();
        Result Load();
        Result Update();
        Result BeginTransaction(string name);
        Result CommitTransaction(string name);
        Result RollBackTransaction(string name);
    }
}
