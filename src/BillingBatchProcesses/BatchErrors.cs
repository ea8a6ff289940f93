namespace Welririx.Billing.BatchProcesses.BillingBatchProcesses
{
	/// <summary>
	/// Error numbers passed to results and the process log by the batch processes.
	/// </summary>
	public struct BatchErrors
	{
		public const long General = 0;
	}
}
