// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Billing
{
    /// <summary>The progress of a direct-debit run as its scheduler task shows it.</summary>
    public class DirectDebitRunTaskCondition
    {
        public int DirectDebitRunKey { get; set; }
        public int AccountsPrenoted { get; set; }
        public int AccountsProcessed { get; set; }
        public int ACHEntriesCreated { get; set; }
        public int BillsProcessed { get; set; }
        public int PaymentBatchCreated { get; set; }
        public string Status { get; set; }
        public DateTime ExtractDate { get; set; }
        public int BillType { get; set; }
        public string BillingCycle { get; set; }
        public string RunBy { get; set; }
    }
}
