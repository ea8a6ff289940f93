// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A payment source code (BILLING.PAYMENTSOURCE).</summary>
    public interface IPaymentSource : IComponent
    {
        string Code { get; set; }
        string Description { get; set; }
        Result LoadByKey();
        Result Add();
    }
}
