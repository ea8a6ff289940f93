// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A delinquency history row (BILLING.DELINQUENCYHISTORY).</summary>
    public interface IDelinquencyHistory : IComponent
    {
        int DelinquencyHistoryKey { get; set; }
        IDelinquencyMilestone Milestone { get; }
        DateTime DelinquencyEntryDate { get; }
        decimal DelinquencyEntryAmount { get; }
        ICollections Collections { get; }
        Welririx.Property.IAddressLien AddressLien { get; }
        Welririx.Property.IParcelLien ParcelLien { get; }
        Result LoadByKey();
    }
}
