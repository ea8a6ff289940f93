// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A bill type (BILLING.BILLTYPE), by key.</summary>
    public interface IBillType : IComponent
    {
        int BillTypeKey { get; set; }
    }
}
