// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core.AccessControl;

namespace Welririx.Platform.Components
{
    /// <summary>A bill run, by key.</summary>
    public class BillRun : Component, IBillRun
    {
        public BillRun(IAccessUser user) : base(user)
        {
        }

        public int BillRunKey { get; set; }
    }
}
