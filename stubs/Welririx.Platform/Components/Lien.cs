// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>A lien of a table of PROPERTY (an address's or a parcel's), loaded and resolved by its key.</summary>
    public abstract class Lien : Component
    {
        private readonly string _table;

        protected Lien(IAccessUser user, string table) : base(user)
        {
            _table = table;
            Resolution = new CodeReference();
            ResolvedBy = new Employee();
        }

        public int LienKey { get; set; }
        public CodeReference Resolution { get; private set; }
        public DateTime ResolvedDateTime { get; set; }
        public Employee ResolvedBy { get; private set; }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM " + _table + " WHERE LIENKEY = @Key", P("Key", LienKey));
            if (row == null)
                return Result.NoDataFound;
            Resolution.Code = Converter.CastToString(row["RESCODE"]);
            ResolvedDateTime = Converter.CastToDateTime(row["RESDTTM"]);
            ResolvedBy.EmployeeID = Converter.CastToString(row["RESBY"]);
            return Result.Success;
        }

        public Result Update()
        {
            Execute("UPDATE " + _table + " SET RESCODE = @Resolution, RESDTTM = @ResolvedDate, RESBY = @ResolvedBy, MODBY = @ModBy, MODDTTM = @ModDateTime WHERE LIENKEY = @Key",
                P("Resolution", Resolution.Code), P("ResolvedDate", ResolvedDateTime), P("ResolvedBy", ResolvedBy.EmployeeID),
                P("ModBy", UserInfo.UserName), P("ModDateTime", DateTime.Now), P("Key", LienKey));
            return Result.Success;
        }
    }
}
