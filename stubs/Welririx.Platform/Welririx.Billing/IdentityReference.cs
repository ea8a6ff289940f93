// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>An identity (a person or an agency), by key (1 = none).</summary>
    public class IdentityReference
    {
        public int IdentityKey { get; set; } = 1;
    }
}
