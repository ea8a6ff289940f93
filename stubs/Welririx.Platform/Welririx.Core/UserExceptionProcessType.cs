// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core
{
    /// <summary>The process a stored process-log (user exception) row belongs to.</summary>
    public enum UserExceptionProcessType
    {
        None = 0,
        GenerationBatch = 1,
        RLB = 2,
        PostPayment = 3,
        ReconcileRun = 4,
        ReconcileBilling = 5,
        DirectDebit = 6,
        Pre_Note_Direct_Debit_Batch_Processing = 7,
        Reversal = 8,
        CollectionDelinquencyEntryRun = 9,
        DelinquencyRun = 10,
        PenaltyRun = 11,
        BillPenaltyRun = 12,
        LineItemCalculation = 13,
        BillRun = 14,
        BILLRUN = BillRun,
        BillGeneration = 15,
        Billing = 16,
        CalculateBills = 17,
        RebatesAndAdjustments = 18
    }
}
