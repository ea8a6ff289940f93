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
    /// <summary>A bill type (BILLING.BILLTYPE).</summary>
    public class BillType : Component, IBillType
    {
        public BillType(IAccessUser user) : base(user)
        {
        }

        public int BillTypeKey { get; set; }
        string IBillType.BillType { get { return Description; } }
        public string Description { get; private set; }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT * FROM BILLING.BILLTYPE WHERE BILLTYPEKEY = @Key", P("Key", BillTypeKey));
            if (row == null)
                return Result.NoDataFound;
            Description = Converter.CastToString(row["DESCRIPTION"]);
            return Result.Success;
        }
    }
}
