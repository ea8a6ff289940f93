// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;

namespace Welririx.Billing
{
    /// <summary>The line item setup of an adjustment and its approval rule.</summary>
    public interface IAdjustmentTypeSetup
    {
        int LineItemSetupKey { get; }
        Result CheckForApproval(decimal amount, ref bool requiresApproval);
    }
}
