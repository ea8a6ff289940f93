// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>The route of a bill run.</summary>
    public interface IRoute
    {
        int RouteKey { get; }
    }
}
