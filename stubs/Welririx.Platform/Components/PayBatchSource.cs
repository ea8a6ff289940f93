// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>A payment batch source code (BILLING.PAYBATCHSOURCE).</summary>
    public class PayBatchSource : SourceCode, IPayBatchSource
    {
        public PayBatchSource(IAccessUser user) : base(user, "BILLING.PAYBATCHSOURCE", "Payment batch source")
        {
        }
    }
}
