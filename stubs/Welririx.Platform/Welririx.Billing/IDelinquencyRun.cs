// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A delinquency run record (BILLING.DELINQUENCYRUN) with its criteria and figures.</summary>
    public interface IDelinquencyRun : IComponent, IDelinquencyRunBase
    {
        int DelinquencyRunKey { get; set; }
        new int CommitNumber { get; set; }
        IDelinquencyRunCriteria DelinquencyRunCriteria { get; }
        DelinquencyProcessType DelinquencyProcessType { get; set; }
        List<int> Accounts { get; }
        List<int> BillTypes { get; }
        IBillType BillType { get; }
        CodeReference AccountArea { get; }
        CodeReference AccountClass { get; }
        CodeReference AccountBillingCycle { get; }
        CodeReference AccountGroup { get; }
        CodeReference AccountSubGroup { get; }
        RouteReference WaterMeterAddressRoute { get; }
        CodeReference WaterMeterReadingCycle { get; }
        bool IsAutoDecAndResolve { get; set; }
        IDelinquencyHistory DelinquencyHistory { get; set; }
        bool IsNSFReversal { get; set; }
        int NumberOfExceptions { get; set; }
        int NumberOfEntryAccounts { get; set; }
        int NumberOfAdvancedAccounts { get; set; }
        int TotalNumberOfAccounts { get; set; }
        DateTime StartEntryRun { get; set; }
        DateTime EndEntryRun { get; set; }
        DateTime StartAdvancementRun { get; set; }
        DateTime EndAdvancementRun { get; set; }
        DateTime InitiatedDateTime { get; set; }
        Result LoadByKey();
        Result Update();
    }
}
