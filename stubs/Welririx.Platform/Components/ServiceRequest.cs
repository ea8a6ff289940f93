// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.CRM;

namespace Welririx.Platform.Components
{
    /// <summary>A service request (CRM.SERVICEREQUEST) and the customer call it was taken on (CRM.CUSTOMERCALL).</summary>
    public class ServiceRequest : Component, IServiceRequest
    {
        public ServiceRequest(IAccessUser user) : base(user)
        {
            Account = new Account(user);
            Address = new AddressReference();
            Parcel = new ParcelReference();
        }

        public ServiceRequestType RequestType { get; set; }
        public Employee TakenBy { get; set; }
        public IAccount Account { get; private set; }
        public AddressReference Address { get; private set; }
        public ParcelReference Parcel { get; private set; }
        public bool IsContactRequested { get; set; }
        public short DaysRequiredToInspect { get; set; }
        public short HoursRequiredToInspect { get; set; }
        public short MinsRequiredToInspect { get; set; }
        public CodeReference Priority { get; set; }
        public CodeReference Project { get; set; }
        public CodeReference Responsibility { get; set; }

        public Result SaveSubmittedRequestAndCustCall(ICustomerCall customerCall, bool isNew)
        {
            Execute("INSERT INTO CRM.CUSTOMERCALL (ACCOUNTKEY, CALLDTTM, TAKENBY) VALUES (@Account, @Call, @TakenBy)",
                P("Account", Account.AccountKey), P("Call", customerCall.CallDateTime), P("TakenBy", TakenBy == null ? null : TakenBy.EmployeeID));
            Execute("INSERT INTO CRM.SERVICEREQUEST (CUSTOMERCALLKEY, REQUESTTYPEKEY, ACCOUNTKEY, ADDRKEY, PARCELKEY, TAKENBY, CONTACTREQUESTEDFLAG, " +
                    "DAYSTOINSPECT, HOURSTOINSPECT, MINSTOINSPECT, PRIORITY, PROJECT, RESPONSIBILITY) " +
                    "VALUES (LAST_INSERT_ID(), @Type, @Account, @Address, @Parcel, @TakenBy, @Contact, @Days, @Hours, @Mins, @Priority, @Project, @Responsibility)",
                P("Type", RequestType.RequestTypeKey), P("Account", Account.AccountKey), P("Address", Address.AddressKey), P("Parcel", Parcel.ParcelKey),
                P("TakenBy", TakenBy == null ? null : TakenBy.EmployeeID), P("Contact", IsContactRequested ? "Y" : "N"), P("Days", DaysRequiredToInspect),
                P("Hours", HoursRequiredToInspect), P("Mins", MinsRequiredToInspect), P("Priority", Priority == null ? null : Priority.Code),
                P("Project", Project == null ? null : Project.Code), P("Responsibility", Responsibility == null ? null : Responsibility.Code));
            return Result.Success;
        }
    }
}
