// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>An account's delinquency record (BILLING.ACCOUNTDELINQUENCY).</summary>
    public interface IAccountDelinquency : IComponent
    {
        int AccountDelinquencyKey { get; set; }
        bool IsLoaded { get; }
        IAccount Account { get; }
        ICollections Collections { get; }
        Welririx.Property.IAddressLien AddressLien { get; }
        Welririx.Property.IParcelLien ParcelLien { get; }
        IBillType BillType { get; }
        bool IsInHold { get; }
        DateTime MilestoneEntryDate { get; }
        DateTime DelinquencyEntryDate { get; }
        decimal DelinquencyEntryAmount { get; }
        int ExtensionDays { get; }
        IDelinquencyMilestone Milestone { get; }
        DateTime MilestoneDueDate { get; }
        string Level { get; }
        Result LoadByKey();
        Result GetDelinquentBalance(DateTime asOf, ref decimal balance);
        Result SetAgingBlocksBalances();
    }
}
