/*
 * Returns the delinquency account managers, each of which hands out account batches.
 */
using System.Collections.Generic;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement.Fetchers
{
	public interface IAccountManagerFetcher
	{
		IList<IAccountManager> GetManagers();
	}
}
