// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    using System;
    using Core;

    /// <summary>
    /// The criteria of a delinquency or collections run.
    /// </summary>
    public interface IDelinquencyRunCriteria
    {
        IAccount Account { get; set; }
        IAccountDelinquency AccountDelinquency { get; set; }
        int RunKey { get; set; }
        int ScheduleKey { get; set; }
        UserExceptionProcessType ProcessType { get; set; }
        string ForcefullResolvedBy { get; set; }
        string ForcefullResolutionCode { get; set; }
        string SchemeCode { get; set; }
        string GroupCode { get; set; }
        DateTime PaymentPostingDate { get; set; }
        string PaymentReversalReasonCode { get; set; }
        DateTime ProcessStartTime { get; set; }
        DelinquencyRunType RunType { get; set; }
    }
}
