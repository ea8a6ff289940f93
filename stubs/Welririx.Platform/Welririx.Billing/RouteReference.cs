// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>A meter-reading route a run filters by; a key of 1 or less is none.</summary>
    public class RouteReference
    {
        public int RouteKey { get; set; } = 1;
    }
}
