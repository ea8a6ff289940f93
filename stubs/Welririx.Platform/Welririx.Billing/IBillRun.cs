// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A bill run, by key.</summary>
    public interface IBillRun : IComponent
    {
        int BillRunKey { get; set; }
    }
}
