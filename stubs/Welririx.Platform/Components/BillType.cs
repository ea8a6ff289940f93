// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>A bill type (BILLING.BILLTYPE), by key.</summary>
    public class BillType : Component, IBillType
    {
        public BillType(IAccessUser user) : base(user)
        {
        }

        public int BillTypeKey { get; set; }
    }
}
