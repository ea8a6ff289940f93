// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Data;
using Welririx.Billing;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>The rows of BILLING.DELINQUENCYSCHEME, in the order asked for (DisplayOrder).</summary>
    public class DelinquencySchemeCollection : DelinquencySetupRows<IDelinquencyScheme>, IDelinquencySchemeCollection
    {
        public DelinquencySchemeCollection(IAccessUser user) : base(user, "BILLING.DELINQUENCYSCHEME", "SCHEMEKEY")
        {
        }

        protected override IDelinquencyScheme Create(DataRow row)
        {
            var item = new DelinquencyScheme(UserInfo);
            item.Fill(row);
            return item;
        }
    }
}
