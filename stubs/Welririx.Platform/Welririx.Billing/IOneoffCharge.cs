// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Resources.RateTable;

namespace Welririx.Billing
{
    /// <summary>A one-off charge (BILLING.ONEOFFCHARGE).</summary>
    public interface IOneoffCharge : IComponent
    {
        IAccount Account { get; }
        decimal Quantity { get; set; }
        ILineItemSetup LineItemSetup { get; set; }
        decimal Amount { get; set; }
        Employee ChargedBy { get; set; }
        DateTime ChargedDateTime { get; set; }
        decimal Subtotal { get; set; }
        bool IsFullyPaid { get; set; }
        string PrintText { get; set; }
        Result AddOneoffChargeDetails(ICalculationDetailCollection calculationDetails);
        Result AddOneoffChargeDetails(ICalculationDetailCollection calculationDetails, TransactionDesignator designator);
    }
}
