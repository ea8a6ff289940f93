// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>The penalty tables of a penalty code in effect on a date, oldest first.</summary>
    public interface IPenaltyTableCollection
    {
        int Count { get; }
        IPenaltyTable this[int index] { get; }
    }
}
