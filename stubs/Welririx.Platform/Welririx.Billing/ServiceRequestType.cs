// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>A service-request type (CRM.SERVICEREQUESTTYPE) with its inspection times.</summary>
    public class ServiceRequestType
    {
        private readonly IAccessUser _user;

        public ServiceRequestType(IAccessUser user)
        {
            _user = user;
        }

        public int RequestTypeKey { get; set; } = 1;
        public bool IsLoaded { get; private set; }
        public bool IsContactRequested { get; set; }
        public int DaysRequiredToInspect { get; set; }
        public int HoursRequiredToInspect { get; set; }
        public int MinsRequiredToInspect { get; set; }
        public CodeReference Responsibility { get; } = new CodeReference();
        public CodeReference Project { get; } = new CodeReference();
        public CodeReference Priority { get; } = new CodeReference();

        public Result Load()
        {
            var table = _user.GetProvider().Query("SELECT * FROM CRM.SERVICEREQUESTTYPE WHERE REQUESTTYPEKEY = @Key", new[] { new DBParameter("Key", RequestTypeKey) });
            if (table.Rows.Count == 0)
                return new Result(this, 1, ResultSeverity.Error, "No service-request type " + RequestTypeKey);
            var row = table.Rows[0];
            IsContactRequested = Converter.StringToBoolean(row["CONTACTREQUESTEDFLAG"]);
            DaysRequiredToInspect = Converter.CastToInt(row["DAYSTOINSPECT"]);
            HoursRequiredToInspect = Converter.CastToInt(row["HOURSTOINSPECT"]);
            MinsRequiredToInspect = Converter.CastToInt(row["MINSTOINSPECT"]);
            Responsibility.Code = Converter.CastToString(row["RESPONSIBILITY"]);
            Project.Code = Converter.CastToString(row["PROJECT"]);
            Priority.Code = Converter.CastToString(row["PRIORITY"]);
            IsLoaded = true;
            return Result.Success;
        }
    }
}
