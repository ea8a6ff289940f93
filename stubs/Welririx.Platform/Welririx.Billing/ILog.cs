// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>An account log entry (BILLING.LOG).</summary>
    public interface ILog : IComponent
    {
        Employee EnteredBy { get; }
        IAccount Account { get; }
        CodeReference Type { get; }
        DateTime LogFromDate { get; set; }
        Result Add();
    }
}
