// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A delinquency scheme (BILLING.DELINQUENCYSCHEME).</summary>
    public interface IDelinquencyScheme : IComponent
    {
        int SchemeKey { get; set; }
        string Code { get; }
        IDelinquencyGroup Group { get; }
        IEventHandler EntryMilestoneFormula { get; }
        IdentityReference CollectionsAgency { get; }
    }
}
