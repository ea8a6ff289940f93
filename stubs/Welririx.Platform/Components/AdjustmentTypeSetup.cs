// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>An adjustment's line item setup: an amount above its approval amount (BILLING.APPROVALLINK) needs approval.</summary>
    public class AdjustmentTypeSetup : Component, IAdjustmentTypeSetup
    {
        public AdjustmentTypeSetup(IAccessUser user, int lineItemSetupKey) : base(user)
        {
            LineItemSetupKey = lineItemSetupKey;
        }

        public int LineItemSetupKey { get; private set; }

        public Result CheckForApproval(decimal amount, ref bool requiresApproval)
        {
            try
            {
                var limit = Scalar("SELECT MIN(APPROVALAMOUNT) FROM BILLING.APPROVALLINK WHERE LINEITEMSETUPKEY = @Setup", P("Setup", LineItemSetupKey));
                requiresApproval = limit != null && limit != DBNull.Value && Math.Abs(amount) > Converter.ConvertToDecimal(limit);
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "Approval not checked", e);
            }
        }
    }
}
