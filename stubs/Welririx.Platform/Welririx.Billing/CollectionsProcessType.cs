// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>What a collections run does, stored as one character: E entry, A advance, B both.</summary>
    public enum CollectionsProcessType
    {
        CollectionsEntry = 'E',
        Advance = 'A',
        CollectionsOnly = 'B'
    }
}
