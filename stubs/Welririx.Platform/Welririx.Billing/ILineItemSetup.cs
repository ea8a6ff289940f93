// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Resources.RateTable;

namespace Welririx.Billing
{
    /// <summary>A line-item setup (BILLING.LINEITEMSETUP) and its charge.</summary>
    public interface ILineItemSetup : IComponent
    {
        int LineItemSetupKey { get; set; }
        bool IsLoaded { get; }
        string PrintText { get; }
        Result Load();
        Result CalculateAccountChargeAmount(IProcessUtility processUtility, DateTime asOf, IAccount account, int quantity, string unit, ref ICalculationDetailCollection calculationDetails, ref decimal amount);
    }
}
