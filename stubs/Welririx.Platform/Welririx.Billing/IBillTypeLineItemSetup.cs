// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>A line-item setup of a bill type (BILLING.BILLTYPELINEITEMSETUP).</summary>
    public interface IBillTypeLineItemSetup
    {
        IBillTypeBase BillType { get; }
        ILineItemSetup LineItemSetup { get; }
        int PrintOrder { get; }
        int PrincipalPayOrder { get; }
        int PenaltyPayOrder { get; }
    }
}
