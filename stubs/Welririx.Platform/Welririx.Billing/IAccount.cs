// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A billing account (BILLING.ACCOUNT).</summary>
    public interface IAccount : IComponent
    {
        int AccountKey { get; set; }
        string Number { get; }
        bool IsLoaded { get; }
        bool HasCredits { get; }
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
