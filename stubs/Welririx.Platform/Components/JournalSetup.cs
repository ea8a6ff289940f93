// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Billing;
using Welririx.Core;

namespace Welririx.Platform.Components
{
    public class JournalSetup : IJournalSetup
    {
        internal JournalSetup(TransactionDesignator designator, TransactionType type, IEventHandler credit, IEventHandler debit)
        {
            TransactionDesignator = designator;
            TransactionType = type;
            CreditBudgetNumberFormula = credit;
            DebitBudgetNumberFormula = debit;
        }

        public TransactionDesignator TransactionDesignator { get; private set; }
        public TransactionType TransactionType { get; private set; }
        public IEventHandler CreditBudgetNumberFormula { get; private set; }
        public IEventHandler DebitBudgetNumberFormula { get; private set; }
    }
}
