// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A credit-history entry of an identity (BILLING.CREDITHISTORY).</summary>
    public interface ICreditHistory : IComponent
    {
        bool AutoLoad { get; set; }
        IdentityReference Identity { get; }
        CreditRatingPointsCode CreditRatingPointsCode { get; }
        int Points { get; set; }
        CreditHistorySource CreditHistorySource { get; set; }
        DateTime AppliedDate { get; set; }
        string Comments { get; set; }
        Result Add();
    }
}
