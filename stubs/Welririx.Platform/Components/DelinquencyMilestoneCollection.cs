// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Data;
using Welririx.Billing;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>The rows of BILLING.DELINQUENCYMILESTONE, in the order asked for (DisplayOrder).</summary>
    public class DelinquencyMilestoneCollection : DelinquencySetupRows<IDelinquencyMilestone>, IDelinquencyMilestoneCollection
    {
        public DelinquencyMilestoneCollection(IAccessUser user) : base(user, "BILLING.DELINQUENCYMILESTONE", "MILESTONEKEY")
        {
        }

        protected override IDelinquencyMilestone Create(DataRow row)
        {
            var item = new DelinquencyMilestone(UserInfo);
            item.Fill(row);
            return item;
        }
    }
}
