// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>Why an account entered a milestone, stored as one character (DELINQUENCYHISTORY.MILESTONEENTRYREASON). Default and the retry state read as None.</summary>
    public enum DelinquencyMSEntryReason
    {
        None = 'N',
        Default = 'N',
        AccountDelinqPeriodSelect = 'N',
        Advanced = 'A',
        AdvancedResolved = 'R',
        Decrement = 'D',
        FullResolve = 'F',
        ReEntryExit = 'E',
        TransferredOut = 'T'
    }
}
