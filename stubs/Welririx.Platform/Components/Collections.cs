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
    /// <summary>A collections record (BILLING.COLLECTIONS).</summary>
    public class Collections : Component, ICollections
    {
        public Collections(IAccessUser user) : base(user)
        {
            Resolution = new CodeReference();
            ResolvedBy = new Employee();
            CollectionsAgency = new IdentityReference();
            CollectionsCreditOfficer = new Employee();
            SchemeCollectionsManager = new Employee();
        }

        public int CollectionsKey { get; set; }
        public CodeReference Resolution { get; private set; }
        public DateTime ResolvedDateTime { get; set; }
        public Employee ResolvedBy { get; private set; }
        public IdentityReference CollectionsAgency { get; private set; }
        public Employee CollectionsCreditOfficer { get; private set; }
        public Employee SchemeCollectionsManager { get; private set; }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.COLLECTIONS WHERE COLLECTIONSKEY = @Key", P("Key", CollectionsKey));
            if (row == null)
                return Result.NoDataFound;
            Resolution.Code = Converter.CastToString(row["RESOLUTION"]);
            ResolvedDateTime = Converter.CastToDateTime(row["RESOLVEDDATE"]);
            ResolvedBy.EmployeeID = Converter.CastToString(row["RESOLVEDBY"]);
            CollectionsAgency.IdentityKey = Math.Max(1, Converter.CastToInt(row["COLLECTIONSAGENCYKEY"]));
            CollectionsCreditOfficer.EmployeeID = Converter.CastToString(row["CREDITOFFICER"]);
            SchemeCollectionsManager.EmployeeID = Converter.CastToString(row["COLLECTIONSMANAGER"]);
            return Result.Success;
        }

        public Result Update()
        {
            bool resolved = ResolvedDateTime != NullDefault.DateTimeDefault;
            Execute("UPDATE BILLING.COLLECTIONS SET RESOLUTION = @Resolution, RESOLVEDDATE = @ResolvedDate, RESOLVEDBY = @ResolvedBy, ISRESOLVED = @Resolved, " +
                    "COLLECTIONSAGENCYKEY = @Agency, CREDITOFFICER = @Officer, COLLECTIONSMANAGER = @Manager, MODBY = @ModBy, MODDTTM = @ModDateTime WHERE COLLECTIONSKEY = @Key",
                P("Resolution", Resolution.Code), P("ResolvedDate", ResolvedDateTime), P("ResolvedBy", ResolvedBy.EmployeeID), P("Resolved", resolved ? "Y" : "N"),
                P("Agency", CollectionsAgency.IdentityKey), P("Officer", CollectionsCreditOfficer.EmployeeID), P("Manager", SchemeCollectionsManager.EmployeeID),
                P("ModBy", UserInfo.UserName), P("ModDateTime", DateTime.Now), P("Key", CollectionsKey));
            return Result.Success;
        }
    }
}
