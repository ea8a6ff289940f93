// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing.BillingCommon
{
    /// <summary>A search direction, stored as one character.</summary>
    public enum DirectionBackwardForward
    {
        Forward = 'F',
        Backward = 'B'
    }
}
