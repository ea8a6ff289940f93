namespace Welririx.Billing.BatchProcesses.TransactionsRun.Lib
{
    /// <summary>
    /// Paging service of the transaction runs; the journals generator holds a field of it but
    /// pages through its TransactionManager.
    /// </summary>
    public class PagerService
    {
    }
}
