// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A delinquency milestone (BILLING.DELINQUENCYMILESTONE) with its action setups.</summary>
    public interface IDelinquencyMilestone : IComponent
    {
        int MilestoneKey { get; set; }
        string Code { get; }
        string Level { get; }
        int DisplayOrder { get; }
        IDelinquencyScheme Scheme { get; }
        bool IsCollectionsEligible { get; }
        bool IsLienEligible { get; }
        FormulaOrValue DurationSpecifier { get; }
        IEventHandler DurationFormula { get; }
        int Duration { get; }
        CalculateDaysType_CB DurationDayType { get; }
        int DueAfter { get; }
        CalculateDaysType_CB DueAfterDayType { get; }
        CalculateDaysType_CBF DueDateEndOnValidDayType { get; }
        DirectionBackwardForward DueDateSearchDirection { get; }
        FormulaOrValue ResolveSpecifier { get; }
        IEventHandler ResolveFormula { get; }
        decimal ResolveBelowAmount { get; }
        FormulaOrValue ResolutionCodeSpecifier { get; }
        IEventHandler ResolutionCodeFormula { get; }
        CodeReference ResolutionCode { get; }
        CodeReference LienResolutionCode { get; }
        CodeReference CollectionsResolutionCode { get; }
        FormulaOrValue NextMilestoneSpecifier { get; }
        IEventHandler NextMilestoneFormula { get; }
        IDelinquencyMilestone NextMilestone { get; }
        FormulaOrValue DecrementMilestoneSpecifier { get; }
        IEventHandler DecrementMilestoneFormula { get; }
        IDelinquencyMilestone DecrementMilestone { get; }
        FormulaOrValue AutoDecrementMSSpecifier { get; }
        IEventHandler AutoDecrementMSFormula { get; }
        IDelinquencyMilestone AutoDecrementMilestone { get; }
        decimal AutoDecrementBelowAmount { get; }
        FormulaOrValue ReversePayMilestoneSpecifier { get; }
        IEventHandler ReversePayMilestoneFormula { get; }
        IDelinquencyMilestone ReversePayMilestone { get; }
        IEnumerable<IDelinquencyMSOneoffCharge> DelinquencyMSOneoffCharges { get; }
        IEnumerable<IDelinquencyMSOneoffPenalty> DelinquencyMSOneoffPenalties { get; }
        IEnumerable<IDelinquencyMSAlert> DelinquencyMSAlerts { get; }
        IEnumerable<IDelinquencyMSCreditRate> DelinquencyMSCreditRates { get; }
        IEnumerable<IDelinquencyMSDeposit> DelinquencyMSDepoists { get; }
        IEnumerable<IDelinquencyMSLog> DelinquencyMSLogs { get; }
        IEnumerable<IDelinquencyMSNotice> DelinquencyMSNotices { get; }
        IEnumerable<IDelinquencyMSServiceRequest> DelinquencyMSServiceRequests { get; }
        Result LoadByKey();
    }
}
