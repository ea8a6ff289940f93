// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Schema;

namespace Welririx.Billing
{
    /// <summary>A deposit transaction (BILLING.DEPTRAN, key DEPTRANNO).</summary>
    [BusinessTable("BILLING.DEPTRAN")]
    public interface IDepositTransaction : IComponent
    {
        long DepositTransactionNumber { get; set; }
        IAccount Account { get; }
        Result LoadByKey();
    }
}
