// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>A stage of a line item penalty: its amount and date (BILLING.LINEITEMPENALTYSTAGE).</summary>
    public interface ILineItemPenaltyStage
    {
    }
}
