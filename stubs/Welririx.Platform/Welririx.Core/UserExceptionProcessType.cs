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
        BillRun = 6,
        BILLRUN = BillRun,
        BillGeneration = 7,
        Billing = 8,
        CalculateBills = 9,
        RebatesAndAdjustments = 10
    }
}
