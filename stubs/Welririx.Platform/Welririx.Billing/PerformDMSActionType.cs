// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>When a milestone action runs, stored as one character.</summary>
    public enum PerformDMSActionType
    {
        Entry = 'E',
        Advanced = 'A',
        Decrement = 'D',
        AdvancedResolved = 'R',
        FullResolve = 'F'
    }
}
