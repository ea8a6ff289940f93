// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Resources.RateTable;

namespace Welririx.Billing
{
    /// <summary>A deposit charge (BILLING.DEPOSITCHARGE).</summary>
    public interface IDepositCharge : IComponent
    {
        IAccount Account { get; set; }
        ILineItemSetup LineItemSetup { get; set; }
        decimal Amount { get; set; }
        Employee ChargedBy { get; set; }
        DateTime ChargedDateTime { get; set; }
        bool IsFullyPaid { get; set; }
        Result Add(ICalculationDetailCollection calculationDetails);
    }
}
