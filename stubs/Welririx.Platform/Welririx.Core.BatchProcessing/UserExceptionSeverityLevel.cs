// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.BatchProcessing
{
    /// <summary>How a user exception acts on the item it is raised for (stored as its number). The penalty run names its levels Level1 (stops the account) to Level3, the direct-debit run Simple.</summary>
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
        SingleLineItem = LineItemStop,
        Simple = 1,
        Level1 = 1,
        Level2 = 2,
        Level3 = 3
    }
}
