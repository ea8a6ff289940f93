// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Data;
using Welririx.Billing;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>The rows of BILLING.DELINQUENCYGROUP, in the order asked for (DisplayOrder).</summary>
    public class DelinquencyGroupCollection : DelinquencySetupRows<IDelinquencyGroup>, IDelinquencyGroupCollection
    {
        public DelinquencyGroupCollection(IAccessUser user) : base(user, "BILLING.DELINQUENCYGROUP", "GROUPKEY")
        {
        }

        protected override IDelinquencyGroup Create(DataRow row)
        {
            var item = new DelinquencyGroup(UserInfo);
            item.Fill(row);
            return item;
        }
    }
}
