// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.CRM
{
    /// <summary>A service request (CRM.SERVICEREQUEST).</summary>
    public interface IServiceRequest : IComponent
    {
        ServiceRequestType RequestType { get; set; }
        Employee TakenBy { get; set; }
        IAccount Account { get; }
        AddressReference Address { get; }
        ParcelReference Parcel { get; }
        bool IsContactRequested { get; set; }
        short DaysRequiredToInspect { get; set; }
        short HoursRequiredToInspect { get; set; }
        short MinsRequiredToInspect { get; set; }
        CodeReference Priority { get; set; }
        CodeReference Project { get; set; }
        CodeReference Responsibility { get; set; }
        Result SaveSubmittedRequestAndCustCall(ICustomerCall customerCall, bool isNew);
    }
}
