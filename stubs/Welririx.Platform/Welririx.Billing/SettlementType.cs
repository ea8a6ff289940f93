// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Billing
{
    /// <summary>How a budget-billing settlement is scheduled.</summary>
    public enum SettlementType
    {
        Close = 1
    }
}
