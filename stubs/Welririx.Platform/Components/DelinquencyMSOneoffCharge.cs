// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Correspondence;

namespace Welririx.Platform.Components
{
    /// <summary>A oneoffcharge action of a milestone (BILLING.DELINQUENCYMSONEOFFCHARGE).</summary>
    public class DelinquencyMSOneoffCharge : DelinquencyMSAction, IDelinquencyMSOneoffCharge
    {
        public DelinquencyMSOneoffCharge(IAccessUser user, DataRow row) : base(user, row)
        {
            OneoffCharge = new LineItemSetup(user) { LineItemSetupKey = Converter.CastToInt(row["LINEITEMSETUPKEY"]) };
        }

        public ILineItemSetup OneoffCharge { get; private set; }
    }
}
