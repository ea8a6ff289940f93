// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing.BatchProcesses.BillGeneration.Common
{
    /// <summary>
    /// The kind of a bill run (CDR, Utility, Interim) and the modes in which bills are raised.
    /// The run kinds are also spelled InterimBill and UtilityBilling; each pair is one value.
    /// An interim run's bills are the ones that Bill marks interim (RunType == FinalBill), so
    /// FinalBill is the interim run too.
    /// </summary>
    public enum BillRunType
    {
        CDR = 1,
        Utility = 2,
        UtilityBilling = Utility,
        Interim = 3,
        InterimBill = Interim,
        ClosingDepositRefund = 4,
        BillRunPlan = 5,
        BillAdjustment = 6,
        FinalBillOrBillHistory = 7,
        BillHistory = 8,
        FinalBill = Interim,
        Generation = 10,
        Print = 11,
        Selection = 12,
        ReCalculate = 13,
        PreviewReCalculate = 14,
        Transfers = 15
    }
}
