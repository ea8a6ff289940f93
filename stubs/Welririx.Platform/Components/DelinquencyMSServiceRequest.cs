// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Correspondence;

namespace Welririx.Platform.Components
{
    /// <summary>A servicerequest action of a milestone (BILLING.DELINQUENCYMSSERVICEREQUEST).</summary>
    public class DelinquencyMSServiceRequest : DelinquencyMSAction, IDelinquencyMSServiceRequest
    {
        public DelinquencyMSServiceRequest(IAccessUser user, DataRow row) : base(user, row)
        {
            ServiceRequest = new ServiceRequestType(user) { RequestTypeKey = Converter.CastToInt(row["REQUESTTYPEKEY"]) };
        }

        public ServiceRequestType ServiceRequest { get; private set; }
    }
}
