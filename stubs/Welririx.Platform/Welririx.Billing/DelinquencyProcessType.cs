// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>What a delinquency run does, stored as one character: E entry, A advance, B both.</summary>
    public enum DelinquencyProcessType
    {
        EntryOnly = 'E',
        AdvanceOnly = 'A',
        EntryAndAdvance = 'B'
    }
}
