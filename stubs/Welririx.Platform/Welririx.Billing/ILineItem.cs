// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A bill line item (BILLING.LINEITEM).</summary>
    public interface ILineItem : IComponent
    {
        long LineItemKey { get; set; }
        Result LoadByKey();
        Result SetPaidStatusFlagAndValidateDebts(bool isPaid);
        Result ValidatePaidStatusFlag();
    }
}
