// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>An entitlement type (BILLING.ENTITLEMENTTYPE) with its rebate groups (BILLING.ENTITLEMENTTYPEREBATEGROUP).</summary>
    public class EntitlementType : Component, IEntitlementType
    {
        private readonly List<IEntitlementTypeRebateGroup> _rebateGroups = new List<IEntitlementTypeRebateGroup>();

        public EntitlementType(IAccessUser user) : base(user)
        {
        }

        public int EntitlementTypeKey { get; set; }

        public IEnumerable<IEntitlementTypeRebateGroup> EntitlementTypeRebateGroups { get { return _rebateGroups; } }

        public Result LoadByKey()
        {
            _rebateGroups.Clear();
            if (QueryRow("SELECT ENTITLEMENTTYPEKEY FROM BILLING.ENTITLEMENTTYPE WHERE ENTITLEMENTTYPEKEY = @Key", P("Key", EntitlementTypeKey)) == null)
                return Result.NoDataFound;
            foreach (DataRow row in Query("SELECT REBATEGROUP FROM BILLING.ENTITLEMENTTYPEREBATEGROUP WHERE ENTITLEMENTTYPEKEY = @Key", P("Key", EntitlementTypeKey)).Rows)
                _rebateGroups.Add(new EntitlementTypeRebateGroup(Converter.CastToString(row["REBATEGROUP"]), this));
            return Result.Success;
        }
    }
}
