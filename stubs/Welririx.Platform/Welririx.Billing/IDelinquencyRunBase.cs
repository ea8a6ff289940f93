// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>What every delinquency-type run offers.</summary>
    public interface IDelinquencyRunBase
    {
        int CommitNumber { get; }
    }
}
