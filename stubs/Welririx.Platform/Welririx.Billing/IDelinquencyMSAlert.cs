// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Correspondence;

namespace Welririx.Billing
{
    /// <summary>An alert action of a milestone (BILLING.DELINQUENCYMSALERT).</summary>
    public interface IDelinquencyMSAlert : IDelinquencyMSAction
    {
        AlertDefinition Alert { get; }
        CodeReference Reason { get; }
    }
}
