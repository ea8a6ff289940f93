// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Correspondence;

namespace Welririx.Billing
{
    /// <summary>A log action of a milestone (BILLING.DELINQUENCYMSLOG).</summary>
    public interface IDelinquencyMSLog : IDelinquencyMSAction
    {
        CodeReference LogType { get; }
    }
}
