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
    /// <summary>A credit-history entry of an identity (BILLING.CREDITHISTORY).</summary>
    public class CreditHistory : Component, ICreditHistory
    {
        public CreditHistory(IAccessUser user) : base(user)
        {
            Identity = new IdentityReference();
            CreditRatingPointsCode = new CreditRatingPointsCode(user);
        }

        public bool AutoLoad { get; set; }
        public IdentityReference Identity { get; private set; }
        public CreditRatingPointsCode CreditRatingPointsCode { get; private set; }
        public int Points { get; set; }
        public CreditHistorySource CreditHistorySource { get; set; }
        public DateTime AppliedDate { get; set; }
        public string Comments { get; set; }

        public Result Add()
        {
            Execute("INSERT INTO BILLING.CREDITHISTORY (IDKEY, POINTSCODE, POINTS, SOURCE, APPLIEDDATE, COMMENTS) VALUES (@Identity, @Code, @Points, @Source, @Applied, @Comments)",
                P("Identity", Identity.IdentityKey), P("Code", CreditRatingPointsCode.Code), P("Points", Points), P("Source", (int)CreditHistorySource),
                P("Applied", AppliedDate), P("Comments", Comments));
            return Result.Success;
        }
    }
}
