// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing.BillingCommon
{
    /// <summary>What holds a line item pending, stored as one character.</summary>
    public enum LineItemPendingStatus
    {
        Collections = 'C',
        AddressLien = 'L',
        ParcelLiens = 'P'
    }
}
