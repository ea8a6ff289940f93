// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>An account alert (BILLING.ACCOUNTALERT).</summary>
    public interface IAccountAlert : IComponent
    {
        AlertDefinition AlertDefinition { get; set; }
        Employee InitiatedBy { get; }
        AlertType AccountAlertType { get; set; }
        DateTime EffectiveDate { get; set; }
        DateTime ExpireDate { get; set; }
        CodeReference Reason { get; }
        IAccount Account { get; }
        MilestoneReference DelinquencyMSAlert { get; }
        Result Add();
    }
}
