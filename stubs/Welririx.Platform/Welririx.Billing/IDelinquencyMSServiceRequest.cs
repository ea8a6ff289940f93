// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Correspondence;

namespace Welririx.Billing
{
    /// <summary>A service-request action of a milestone (BILLING.DELINQUENCYMSSERVICEREQUEST).</summary>
    public interface IDelinquencyMSServiceRequest : IDelinquencyMSAction
    {
        ServiceRequestType ServiceRequest { get; }
    }
}
