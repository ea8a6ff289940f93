// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    /// <summary>The pending states of line items held by collections or liens (BILLING.LINEITEMPENDINGSTATE).</summary>
    public class LineItemPendingStates : Component, ILineItemPendingStates
    {
        public LineItemPendingStates(IAccessUser user) : base(user)
        {
        }

        public Result Add(long lineItemKey, LineItemPendingStatus status, int key)
        {
            Execute("INSERT INTO BILLING.LINEITEMPENDINGSTATE (LINEITEMKEY, PENDINGSTATUS, COLLECTIONSKEY, ADDRESSLIENKEY, PARCELLIENKEY, RESOLVEDFLAG) " +
                    "VALUES (@LineItem, @Status, @Collections, @AddressLien, @ParcelLien, 'N')",
                P("LineItem", lineItemKey), P("Status", ((char)status).ToString()),
                P("Collections", status == LineItemPendingStatus.Collections ? key : 1),
                P("AddressLien", status == LineItemPendingStatus.AddressLien ? key : 1),
                P("ParcelLien", status == LineItemPendingStatus.ParcelLiens ? key : 1));
            return Result.Success;
        }

        public Result ManageToResolveCollectionsPendingStates(int collectionsKey)
        {
            return Resolve("COLLECTIONSKEY", collectionsKey);
        }

        public Result ManageToResolveAddressLiensPendingStates(int lienKey)
        {
            return Resolve("ADDRESSLIENKEY", lienKey);
        }

        public Result ManageToResolveParcelLiensPendingStates(int lienKey)
        {
            return Resolve("PARCELLIENKEY", lienKey);
        }

        private Result Resolve(string column, int key)
        {
            Execute("UPDATE BILLING.LINEITEMPENDINGSTATE SET RESOLVEDFLAG = 'Y' WHERE " + column + " = @Key", P("Key", key));
            return Result.Success;
        }
    }
}
