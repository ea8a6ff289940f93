// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Correspondence;

namespace Welririx.Billing
{
    /// <summary>A deposit-demand action of a milestone (BILLING.DELINQUENCYMSDEPOSIT).</summary>
    public interface IDelinquencyMSDeposit : IDelinquencyMSAction
    {
        ILineItemSetup DepositCharge { get; }
    }
}
