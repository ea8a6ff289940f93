// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>The pending states of line items in collections or liens (BILLING.LINEITEMPENDINGSTATE).</summary>
    public interface ILineItemPendingStates : IComponent
    {
        Result Add(long lineItemKey, LineItemPendingStatus status, int key);
        Result ManageToResolveCollectionsPendingStates(int collectionsKey);
        Result ManageToResolveAddressLiensPendingStates(int lienKey);
        Result ManageToResolveParcelLiensPendingStates(int lienKey);
    }
}
