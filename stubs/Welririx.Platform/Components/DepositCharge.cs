// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Resources.RateTable;

namespace Welririx.Platform.Components
{
    /// <summary>A deposit charge (BILLING.DEPOSITCHARGE) with its calculation details.</summary>
    public class DepositCharge : Component, IDepositCharge
    {
        public DepositCharge(IAccessUser user) : base(user)
        {
        }

        public IAccount Account { get; set; }
        public ILineItemSetup LineItemSetup { get; set; }
        public decimal Amount { get; set; }
        public Employee ChargedBy { get; set; }
        public DateTime ChargedDateTime { get; set; }
        public bool IsFullyPaid { get; set; }

        public Result Add(ICalculationDetailCollection calculationDetails)
        {
            Execute("INSERT INTO BILLING.DEPOSITCHARGE (ACCOUNTKEY, LINEITEMSETUPKEY, CHARGEDATE, AMOUNT, AMOUNTPAID, FULLYPAIDSTAT, CHARGEDBY) " +
                    "VALUES (@Account, @Setup, @Date, @Amount, 0, @Paid, @ChargedBy)",
                P("Account", Account.AccountKey), P("Setup", LineItemSetup.LineItemSetupKey), P("Date", ChargedDateTime), P("Amount", Amount),
                P("Paid", IsFullyPaid ? "Y" : "N"), P("ChargedBy", ChargedBy == null ? null : ChargedBy.EmployeeID));
            ((CalculationDetailCollection)calculationDetails).SaveForLastInsertedCharge("DEPOSITCHARGEKEY", Account.AccountKey);
            return Result.Success;
        }
    }
}
