// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Correspondence;

namespace Welririx.Platform.Components
{
    /// <summary>A oneoffpenalty action of a milestone (BILLING.DELINQUENCYMSONEOFFPENALTY).</summary>
    public class DelinquencyMSOneoffPenalty : DelinquencyMSAction, IDelinquencyMSOneoffPenalty
    {
        public DelinquencyMSOneoffPenalty(IAccessUser user, DataRow row) : base(user, row)
        {
            OneOffCharge = new LineItemSetup(user) { LineItemSetupKey = Converter.CastToInt(row["LINEITEMSETUPKEY"]) };
        }

        public ILineItemSetup OneOffCharge { get; private set; }
    }
}
