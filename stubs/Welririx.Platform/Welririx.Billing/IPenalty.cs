// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Scheduling;

namespace Welririx.Billing
{
    /// <summary>
    /// A penalty run record (BILLING.PENALTY): what the run does (RunType and its flags), its
    /// filters, the run it reverses, and the figures the run writes back.
    /// </summary>
    public interface IPenalty : IComponent
    {
        int PenaltyKey { get; set; }
        PenaltyRunType RunType { get; }
        DateTime RunDate { get; set; }
        DateTime InitiatedDateTime { get; }
        Schedule Schedule { get; }
        int CommitNumber { get; }
        IPenalty ReversalOfRun { get; }
        CodeReference BillingCycle { get; }
        CodeReference AccountGroup { get; }
        CodeReference AccountSubgroup { get; }
        RouteReference Route { get; }
        IBillType BillType { get; }
        IAccount Account { get; }
        BillReference Bill { get; }
        ILineItem LineItem { get; }
        IAdjustment Adjustment { get; }
        bool IsWaiveAll { get; }
        bool IsCancelReBillRun { get; }
        bool IsSubmittedForApproval { get; }

        int TotalNumberOfAccounts { get; set; }
        int NumberOfAccounts { get; set; }
        int NumberOfExceptions { get; set; }
        double RunAverage { get; set; }
        decimal TotalAmount { get; set; }
        DateTime StartDateTime { get; set; }
        DateTime StopDateTime { get; set; }

        Result Load();
        Result Update();
        IPenalty ClonePenaltyRun(IAccessUser user);

        /// <summary>The condition on the penalty key column of the alias ("" for none) that picks the penalties this run works on.</summary>
        string GetPenaltyKeyWhereClause(string alias, ref DBParameterCollection parameters);

        /// <summary>The condition on PagedAccounts, Bill and LineItem that narrows the run to its account, bill or line item.</summary>
        string GetEntityKey(DBParameterCollection parameters);
    }
}
