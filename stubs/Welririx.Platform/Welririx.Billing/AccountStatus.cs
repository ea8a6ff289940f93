// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>Status of an account, stored as one character (A, F, I).</summary>
    public enum AccountStatus
    {
        Active = 65,
        Final = 70,
        Inactive = 73
    }
}
