// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>An account adjustment (BILLING.ADJUSTMENT), such as the one a penalty waiver posts.</summary>
    public interface IAdjustment : IComponent
    {
        int AdjustmentKey { get; }
        decimal Amount { get; set; }
        ApprovalStatus Status { get; set; }
        bool IsFullyPaid { get; set; }
        IAdjustmentTypeSetup AdjustmentTypeSetup { get; }
        Result Add();
        Result Update();
    }
}
