// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A bill type (BILLING.BILLTYPE).</summary>
    public interface IBillType : IComponent
    {
        int BillTypeKey { get; set; }
        string BillType { get; }
        Result LoadByKey();
    }
}
