// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Correspondence;

namespace Welririx.Billing
{
    /// <summary>A one-off charge action of a milestone (BILLING.DELINQUENCYMSONEOFFCHARGE).</summary>
    public interface IDelinquencyMSOneoffCharge : IDelinquencyMSAction
    {
        ILineItemSetup OneoffCharge { get; }
    }
}
