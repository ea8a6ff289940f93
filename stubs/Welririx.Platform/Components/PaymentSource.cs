// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>A payment source code (BILLING.PAYMENTSOURCE).</summary>
    public class PaymentSource : SourceCode, IPaymentSource
    {
        public PaymentSource(IAccessUser user) : base(user, "BILLING.PAYMENTSOURCE", "Payment source")
        {
        }
    }
}
