/*
 * A string-keyed dictionary of RebateGroupIdentity entries with no members of its own.
 */
namespace Welririx.Billing.BatchProcesses.BillGeneration.Rebates
{
    using System.Collections.Generic;

    public class RebateGroupIdentityList : Dictionary<string, RebateGroupIdentity>
    {
    }
}
