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
    }
}
