// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>What every milestone action setup offers.</summary>
    public interface IDelinquencyMSAction : IComponent
    {
        int MilestoneKey { get; }
        PerformDMSActionType PerformOn { get; }
        int DisplayOrder { get; }
        IEventHandler ConditionFormula { get; }
    }
}
