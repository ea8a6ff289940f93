/*
 * One batch of delinquency accounts: its account keys, and the account objects built for a given
 * run context.
 */
using System.Collections.Generic;
using Draft = Welririx.Billing.BatchProcesses.DelinquencyRun.Common;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement
{
	public interface IAccountBatch
	{
		List<int> AccountKeys { get; }
		List<Draft.Account> GetAccounts(DelinquencyContext context);
	}
}
