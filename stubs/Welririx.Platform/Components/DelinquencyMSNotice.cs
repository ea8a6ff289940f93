// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Correspondence;

namespace Welririx.Platform.Components
{
    /// <summary>A notice action of a milestone (BILLING.DELINQUENCYMSNOTICE).</summary>
    public class DelinquencyMSNotice : DelinquencyMSAction, IDelinquencyMSNotice
    {
        public DelinquencyMSNotice(IAccessUser user, DataRow row) : base(user, row)
        {
            CorrespondenceProcessSetup = new CorrespondenceProcessSetup(user) { CorrespondenceProcessSetupKey = Converter.CastToInt(row["CORRPROCESSSETUPKEY"]) };
        }

        public ICorrespondenceProcessSetup CorrespondenceProcessSetup { get; private set; }
    }
}
