// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>A parcel, by key (1 = none).</summary>
    public class ParcelReference
    {
        public int ParcelKey { get; set; } = 1;
    }
}
