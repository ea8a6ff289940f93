// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A delinquency setup (BILLING.DELINQUENCYSETUP) and its bill types.</summary>
    public interface IDelinquencySetup : IComponent
    {
        int DelinquencySetupKey { get; set; }
        string DelinquencySetupName { get; }
        IEnumerable<IDelinquencySetupBillType> DelinquencySetupBillTypes { get; }
        IEventHandler EntryGroupFormula { get; }
    }
}
