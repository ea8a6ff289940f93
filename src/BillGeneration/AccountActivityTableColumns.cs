namespace Welririx.Billing.BatchProcesses.BillGeneration
{
    /// <summary>
    /// Column names of BILLING.ACCOUNTACTIVITY rows, as read from the activity tables.
    /// </summary>
    public static class AccountActivityTableColumns
    {
        public const string ONEOFFCHARGEKEY = "ONEOFFCHARGEKEY";
    }
}
