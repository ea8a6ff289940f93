// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>A bill type's direct-debit setup (BILLING.BILLTYPEDIRECTDEBITSETUP).</summary>
    public class BillTypeDirectDebitSetup : Component, IBillTypeDirectDebitSetup
    {
        public BillTypeDirectDebitSetup(IAccessUser user) : base(user)
        {
            BillType = new BillType(user);
            ExtractAmountCriteria = string.Empty;
        }

        public IBillType BillType { get; private set; }
        public string ExtractAmountCriteria { get; set; }
        public bool RefreshExtractAmount { get; set; }
    }
}
