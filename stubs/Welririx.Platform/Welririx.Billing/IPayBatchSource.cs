// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A payment batch source code (BILLING.PAYBATCHSOURCE).</summary>
    public interface IPayBatchSource : IComponent
    {
        string Code { get; set; }
        Result LoadByKey();
        Result Add();
    }
}
