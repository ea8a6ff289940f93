// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>The bills of a bill run.</summary>
    public interface IBillRunBills
    {
        int GetTotalCount();
    }
}
