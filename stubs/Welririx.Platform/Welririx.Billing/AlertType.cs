// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>The kind of an account alert, stored as one character.</summary>
    public enum AlertType
    {
        Compliance = 'C'
    }
}
