// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A bill type's direct-debit setup (BILLING.BILLTYPEDIRECTDEBITSETUP).</summary>
    public interface IBillTypeDirectDebitSetup : IComponent
    {
        IBillType BillType { get; }
        string ExtractAmountCriteria { get; set; }
        bool RefreshExtractAmount { get; set; }
    }
}
