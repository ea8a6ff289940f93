// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A delinquency group (BILLING.DELINQUENCYGROUP).</summary>
    public interface IDelinquencyGroup : IComponent
    {
        int GroupKey { get; set; }
        string Code { get; }
        IDelinquencySetup DelinquencySetup { get; }
        IEventHandler EntrySchemeFormula { get; }
        decimal MinimumEntryAmount { get; }
    }
}
