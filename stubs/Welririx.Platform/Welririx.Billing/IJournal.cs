// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core.Business;
using Welririx.Core.Schema;
using Welririx.Resources;

namespace Welririx.Billing
{
    /// <summary>A general-ledger journal of one account or deposit transaction (BILLING.JOURNAL).</summary>
    [BusinessTable("BILLING.JOURNAL")]
    public interface IJournal : IComponent
    {
        long TransactionNumber { get; set; }
        DateTime TransactionDateTime { get; set; }
        int FiscalYear { get; set; }
        int AccountingPeriod { get; set; }
        string TransactionBy { get; set; }
        decimal Amount { get; set; }
        JournalOrigin Origin { get; set; }
        IBudgetNumber CreditBudgetNumber { get; set; }
        IBudgetNumber DebitBudgetNumber { get; set; }
        string Description { get; }
        BusinessSchema GetBusinessSchema();
    }
}
