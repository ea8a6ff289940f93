// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>The type of a line-item setup.</summary>
    public interface ILineItemSetupBase
    {
        LineItemSetupTypeIndicator TypeIndicator { get; }
        LineItemSetupOneOffOption OneOffTypeIndicator { get; }
    }
}
