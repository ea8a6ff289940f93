// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;

namespace Welririx.Billing
{
    /// <summary>
    /// The journal setup of one transaction designator and type: the formulas that give the
    /// credit and debit budget-number codes.
    /// </summary>
    public interface IJournalSetup
    {
        TransactionDesignator TransactionDesignator { get; }
        TransactionType TransactionType { get; }
        IEventHandler CreditBudgetNumberFormula { get; }
        IEventHandler DebitBudgetNumberFormula { get; }
    }
}
