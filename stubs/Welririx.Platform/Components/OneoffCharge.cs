// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Resources.RateTable;

namespace Welririx.Platform.Components
{
    /// <summary>A one-off charge (BILLING.ONEOFFCHARGE) with its calculation details.</summary>
    public class OneoffCharge : Component, IOneoffCharge
    {
        public OneoffCharge(IAccessUser user) : base(user)
        {
            Account = new Account(user);
            ChargedBy = new Employee();
        }

        public IAccount Account { get; private set; }
        public decimal Quantity { get; set; }
        public ILineItemSetup LineItemSetup { get; set; }
        public decimal Amount { get; set; }
        public Employee ChargedBy { get; set; }
        public DateTime ChargedDateTime { get; set; }
        public decimal Subtotal { get; set; }
        public bool IsFullyPaid { get; set; }
        public string PrintText { get; set; }

        public Result AddOneoffChargeDetails(ICalculationDetailCollection calculationDetails)
        {
            return AddOneoffChargeDetails(calculationDetails, TransactionDesignator.OneoffCharge);
        }

        public Result AddOneoffChargeDetails(ICalculationDetailCollection calculationDetails, TransactionDesignator designator)
        {
            Execute("INSERT INTO BILLING.ONEOFFCHARGE (ACCOUNTKEY, LINEITEMSETUPKEY, CHARGEDATE, AMOUNT, AMOUNTPAID, FULLYPAIDSTAT, CHARGEDBY, PRINTTEXT, TRANSACTIONDESIGNATOR, QUANTITY) " +
                    "VALUES (@Account, @Setup, @Date, @Amount, 0, @Paid, @ChargedBy, @PrintText, @Designator, @Quantity)",
                P("Account", Account.AccountKey), P("Setup", LineItemSetup.LineItemSetupKey), P("Date", ChargedDateTime), P("Amount", Amount),
                P("Paid", IsFullyPaid ? "Y" : "N"), P("ChargedBy", ChargedBy == null ? null : ChargedBy.EmployeeID), P("PrintText", PrintText), P("Designator", (int)designator),
                P("Quantity", Quantity));
            ((CalculationDetailCollection)calculationDetails).SaveForLastInsertedCharge("ONEOFFCHARGEKEY", Account.AccountKey);
            return Result.Success;
        }
    }
}
