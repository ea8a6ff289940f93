// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Data;
using Welririx.Billing;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>The rows of BILLING.DELINQUENCYSETUP, in the order asked for (DisplayOrder).</summary>
    public class DelinquencySetupCollection : DelinquencySetupRows<IDelinquencySetup>, IDelinquencySetupCollection
    {
        public DelinquencySetupCollection(IAccessUser user) : base(user, "BILLING.DELINQUENCYSETUP", "DELINQUENCYSETUPKEY")
        {
        }

        protected override IDelinquencySetup Create(DataRow row)
        {
            var item = new DelinquencySetup(UserInfo);
            item.Fill(row);
            return item;
        }
    }
}
