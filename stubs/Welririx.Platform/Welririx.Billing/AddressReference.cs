// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>An address, by key (1 = none).</summary>
    public class AddressReference
    {
        public int AddressKey { get; set; } = 1;
    }
}
