// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Type of a line item.</summary>
    public enum LineItemTypeIndicator
    {
        Application = 1
    }
}
