// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A billing account (BILLING.ACCOUNT).</summary>
    public interface IAccount : IComponent
    {
        int AccountKey { get; set; }
        string Number { get; set; }
        bool IsLoaded { get; }
        bool HasCredits { get; }
        AccountStatus Status { get; set; }
        string DoNotSendBills { get; }
        bool HasFinalBill { get; set; }
        IBillRunContext BillRunContext { get; }
        IEnumerable<IAccountService> AccountServices { get; }
        IAccountTradeWasteCollection AccountTradeWastes { get; }
        Result Update();
        Result LoadByKey();
        Result ReconcileAccount(DateTime reconcileDate);
        ParcelReference Parcel { get; }
        AddressReference Address { get; }
        IdentityReference Identity { get; }
        bool IsExemptFromCollections { get; }
        bool IsExemptFromLien { get; }
        AccountContactReference AccountContact { get; }
        Result GetAccountCollectionsBalance(int accountKey, int collectionsKey, out decimal balance);
        Result GetAccountAddressLienBalance(int accountKey, int lienKey, ref decimal balance);
        Result GetAccountParcelLienBalance(int accountKey, int lienKey, ref decimal balance);
    }
}
