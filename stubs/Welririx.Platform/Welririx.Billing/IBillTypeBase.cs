// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>The key of a bill type.</summary>
    public interface IBillTypeBase
    {
        int BillTypeKey { get; set; }
    }
}
