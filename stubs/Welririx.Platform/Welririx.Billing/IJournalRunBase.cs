// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>What every journal run record offers: whether it met an exception.</summary>
    public interface IJournalRunBase
    {
        bool ProcessedWithException { get; set; }
    }
}
