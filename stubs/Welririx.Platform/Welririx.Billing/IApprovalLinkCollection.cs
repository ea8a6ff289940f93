// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>The approval limits of a line item setup (BILLING.APPROVALLINK).</summary>
    public interface IApprovalLinkCollection : IComponent
    {
        int LineItemSetup { get; set; }
        Result CheckMaxAmount(decimal amount, ref bool isValidAmount);
    }
}
