// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A billing cycle, by code (empty for none).</summary>
    public interface IBillingCycle : IComponent
    {
        string Code { get; set; }
    }
}
