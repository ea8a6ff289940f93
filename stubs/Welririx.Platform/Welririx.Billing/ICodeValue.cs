// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>A code-keyed setting of a bill run (cycle, area, class, billing status).</summary>
    public interface ICodeValue
    {
        string Code { get; }
    }
}
