// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Billing
{
    /// <summary>A bill message setup.</summary>
    public interface IBillTypeMessagesSetup
    {
        int BillTypeMessagesSetupKey { get; }
        DateTime ExpireDate { get; set; }
        bool EvaluateBillTypeMessageFormula(IAccount account);
    }
}
