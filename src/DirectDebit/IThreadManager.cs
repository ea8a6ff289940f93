namespace Welririx.Billing.BatchProcesses.DirectDebit
{
	/// <summary>
	/// Defines the thread manager interface
	/// </summary>
	public interface IThreadManager
	{
		int ThreadCount { get; }

		void Start();

		void Stop();

		/// <summary>
		/// Lets threads report back to their manager.
		/// </summary>
		void NotifyManager(object Message);
	}
}
