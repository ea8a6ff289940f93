// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Core.BatchProcessing
{
    /// <summary>Severity of a user-defined exception.</summary>
    public enum UserExceptionSeverityLevel
    {
        None = 0,
        Information = 1,
        Warning = 2,
        BillRunStop = 3,
        NoBill = 4,
        LineItemStop = 5,
        Abortive = 6,
        BillIneligible = 7,
        CancelInvoice = 8,
        StopProcessing = 9,
        LineItemIneligible = 10,
        Printing = 11,
        AllAccounts = BillRunStop,
        SingleAccount = NoBill,
        SingleLineItem = LineItemStop
    }
}
