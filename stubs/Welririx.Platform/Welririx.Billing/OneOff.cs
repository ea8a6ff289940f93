// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>The kind of one-off charge an account transaction records: the line-item setup's ONEOFFOPTIONINDICATOR.</summary>
    public enum OneOff
    {
        None = 0,
        Discount = 4,
        Settlement = 6,
        Surcharge = 7
    }
}
