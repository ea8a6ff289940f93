using Welririx.Core.AccessControl;
using System.Threading;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
	/// <summary>
	/// Interface declaration for direct debit run thread
	/// </summary>
	public interface IDDRThread
	{
		IAccessUser ThreadUser { get; }

		IDirectDebitRun DirectDebitRunObject { get; }

		/// <summary>
		/// Uses the System.Threading thread state.
		/// </summary>
		ThreadState Status { get; }

		Thread CurrentThread { get; set; }

		string Name { get; set; }

		void Start();

		void Run();
	}
}
