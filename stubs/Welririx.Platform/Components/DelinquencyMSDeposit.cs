// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Correspondence;

namespace Welririx.Platform.Components
{
    /// <summary>A deposit action of a milestone (BILLING.DELINQUENCYMSDEPOSIT).</summary>
    public class DelinquencyMSDeposit : DelinquencyMSAction, IDelinquencyMSDeposit
    {
        public DelinquencyMSDeposit(IAccessUser user, DataRow row) : base(user, row)
        {
            DepositCharge = new LineItemSetup(user) { LineItemSetupKey = Converter.CastToInt(row["LINEITEMSETUPKEY"]) };
        }

        public ILineItemSetup DepositCharge { get; private set; }
    }
}
