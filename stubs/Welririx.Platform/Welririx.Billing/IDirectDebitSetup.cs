// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>A direct-debit setup.</summary>
    public interface IDirectDebitSetup
    {
        int DirectDebitNumberOfCycles { get; }
        int PreNoteExtractDateDays { get; }
    }
}
