// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>The kind of one-off charge an account transaction records.</summary>
    public enum OneOff
    {
        None = 0,
        Surcharge = 1,
        Discount = 2,
        Settlement = 3
    }
}
