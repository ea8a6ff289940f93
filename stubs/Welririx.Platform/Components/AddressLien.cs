// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Platform.Components
{
    /// <summary>A lien (PROPERTY.ADDRLIEN).</summary>
    public class AddressLien : Component, Welririx.Property.IAddressLien
    {
        public AddressLien(IAccessUser user) : base(user)
        {
            Resolution = new CodeReference();
            ResolvedBy = new Employee();
        }

        public int LienKey { get; set; }
        public CodeReference Resolution { get; private set; }
        public DateTime ResolvedDateTime { get; set; }
        public Employee ResolvedBy { get; private set; }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM PROPERTY.ADDRLIEN WHERE LIENKEY = @Key", P("Key", LienKey));
            if (row == null)
                return Result.NoDataFound;
            Resolution.Code = Converter.CastToString(row["RESCODE"]);
            ResolvedDateTime = Converter.CastToDateTime(row["RESDTTM"]);
            ResolvedBy.EmployeeID = Converter.CastToString(row["RESBY"]);
            return Result.Success;
        }

        public Result Update()
        {
            Execute("UPDATE PROPERTY.ADDRLIEN SET RESCODE = @Resolution, RESDTTM = @ResolvedDate, RESBY = @ResolvedBy, MODBY = @ModBy, MODDTTM = @ModDateTime WHERE LIENKEY = @Key",
                P("Resolution", Resolution.Code), P("ResolvedDate", ResolvedDateTime), P("ResolvedBy", ResolvedBy.EmployeeID),
                P("ModBy", UserInfo.UserName), P("ModDateTime", DateTime.Now), P("Key", LienKey));
            return Result.Success;
        }
    }
}
