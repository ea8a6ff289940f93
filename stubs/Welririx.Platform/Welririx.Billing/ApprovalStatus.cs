// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>The approval state of an adjustment, stored as one character.</summary>
    public enum ApprovalStatus
    {
        Approved = 'A',
        PendingApproval = 'P'
    }
}
