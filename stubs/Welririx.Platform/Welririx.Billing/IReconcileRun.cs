// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Scheduling;

namespace Welririx.Billing
{
    /// <summary>A reconcile run record (BILLING.RECONCILERUN).</summary>
    public interface IReconcileRun : IComponent
    {
        int ReconcileRunKey { get; set; }
        Schedule Schedule { get; }
        int CommitNumber { get; set; }
        int TotalNumberOfAccounts { get; set; }
        int AccountsReconciled { get; set; }
        bool IsProcessing { get; set; }
        DateTime CompletedDateTime { get; set; }
        Result LoadByKey();
        Result Update();
        DBOperativeCollection CreateCriteriaForAccountsToReconcile();
    }
}
