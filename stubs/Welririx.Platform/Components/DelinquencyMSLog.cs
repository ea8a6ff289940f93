// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Correspondence;

namespace Welririx.Platform.Components
{
    /// <summary>A log action of a milestone (BILLING.DELINQUENCYMSLOG).</summary>
    public class DelinquencyMSLog : DelinquencyMSAction, IDelinquencyMSLog
    {
        public DelinquencyMSLog(IAccessUser user, DataRow row) : base(user, row)
        {
            LogType = new CodeReference { Code = Converter.CastToString(row["LOGTYPE"]) };
        }

        public CodeReference LogType { get; private set; }
    }
}
