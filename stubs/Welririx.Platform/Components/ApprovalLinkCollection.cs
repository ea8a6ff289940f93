// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>The approval limits of a line item setup (BILLING.APPROVALLINK): an amount above MAXAMOUNT is not allowed.</summary>
    public class ApprovalLinkCollection : Component, IApprovalLinkCollection
    {
        public ApprovalLinkCollection(IAccessUser user) : base(user)
        {
        }

        public int LineItemSetup { get; set; }

        public Result CheckMaxAmount(decimal amount, ref bool isValidAmount)
        {
            try
            {
                var max = Scalar("SELECT MIN(MAXAMOUNT) FROM BILLING.APPROVALLINK WHERE LINEITEMSETUPKEY = @Setup", P("Setup", LineItemSetup));
                isValidAmount = max == null || max == DBNull.Value || Math.Abs(amount) <= Converter.ConvertToDecimal(max);
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "Approval limit not checked", e);
            }
        }
    }
}
