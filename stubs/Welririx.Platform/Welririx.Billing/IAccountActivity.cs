// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>An account activity (BILLING.ACCOUNTACTIVITY): what the next bill of the account is to show.</summary>
    public interface IAccountActivity
    {
    }
}
