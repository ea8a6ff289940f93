// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>How a penalty table detail charges, stored as one character: a flat amount or a percent of the line item.</summary>
    public enum PenaltyInterest
    {
        FlatCharge = 'F',
        PercentCharge = 'P'
    }
}
