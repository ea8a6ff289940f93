// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>A bill type of a delinquency setup.</summary>
    public interface IDelinquencySetupBillType
    {
        IBillType BillType { get; }
    }
}
