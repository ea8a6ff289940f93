// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>A payment source code (BILLING.PAYMENTSOURCE); LoadByKey finds it by code.</summary>
    public class PaymentSource : Component, IPaymentSource
    {
        public PaymentSource(IAccessUser user) : base(user)
        {
        }

        public string Code { get; set; }
        public string Description { get; set; }

        public Result LoadByKey()
        {
            var row = QueryRow("SELECT DESCRIPTION FROM BILLING.PAYMENTSOURCE WHERE CODE = @Code", P("Code", Code));
            if (row == null)
                return Result.NoDataFound;
            Description = Converter.CastToString(row["DESCRIPTION"]);
            return Result.Success;
        }

        public Result Add()
        {
            try
            {
                Execute("INSERT INTO BILLING.PAYMENTSOURCE (CODE, DESCRIPTION) VALUES (@Code, @Description)", P("Code", Code), P("Description", Description ?? Code));
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "Payment source " + Code + " not added", e);
            }
        }
    }
}
