// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Billing;
using Welririx.Core.AccessControl;
using Welririx.Core.Schema;
using Welririx.Resources;

namespace Welririx.Platform.Components
{
    public class Journal : Component, IJournal
    {
        public Journal(IAccessUser user) : base(user)
        {
        }

        public long TransactionNumber { get; set; }
        public DateTime TransactionDateTime { get; set; }
        public int FiscalYear { get; set; }
        public int AccountingPeriod { get; set; }
        public string TransactionBy { get; set; }
        public decimal Amount { get; set; }
        public JournalOrigin Origin { get; set; }
        public IBudgetNumber CreditBudgetNumber { get; set; }
        public IBudgetNumber DebitBudgetNumber { get; set; }

        public string Description
        {
            get { return (Origin == JournalOrigin.DepositTransaction ? "Deposit transaction " : "Account transaction ") + TransactionNumber; }
        }

        public BusinessSchema GetBusinessSchema()
        {
            return BusinessSchema.For(typeof(IJournal));
        }
    }
}
