// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>A bill a run is narrowed to; a key of 1 or less is none.</summary>
    public class BillReference
    {
        public int BillKey { get; set; } = 1;
    }
}
