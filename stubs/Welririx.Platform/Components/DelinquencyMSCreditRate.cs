// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Correspondence;

namespace Welririx.Platform.Components
{
    /// <summary>A creditrate action of a milestone (BILLING.DELINQUENCYMSCREDITRATE).</summary>
    public class DelinquencyMSCreditRate : DelinquencyMSAction, IDelinquencyMSCreditRate
    {
        public DelinquencyMSCreditRate(IAccessUser user, DataRow row) : base(user, row)
        {
            CreditRatingPointsCode = new CreditRatingPointsCode(user) { Code = Converter.CastToString(row["POINTSCODE"]) };
        }

        public CreditRatingPointsCode CreditRatingPointsCode { get; private set; }
    }
}
