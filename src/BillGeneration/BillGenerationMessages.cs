namespace Welririx.Billing.BatchProcesses.BillGeneration
{
	/// <summary>
	/// Message numbers of the bill generation tasks' results.
	/// </summary>
	public enum BillGenerationMessages : long
	{
		/// <summary>
		/// An unexpected exception in a task; the result names the task's class.
		/// </summary>
		ExceptionWithClassName = 2519990
	}
}
