// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Scheduling;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;

namespace Welririx.Billing
{
    /// <summary>The basic settings of a bill run.</summary>
    public interface IBillRunBase
    {
        int BillRunKey { get; set; }
        BillRunType RunType { get; }
        DateTime BillingPeriodFromDate { get; }
        DateTime BillingPeriodToDate { get; }
        IBillRunBillType BillType { get; }
    }
}
