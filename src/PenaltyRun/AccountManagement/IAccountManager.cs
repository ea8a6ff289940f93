using System.Collections.Generic;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.AccountManagement
{
    /// <summary>
    /// Defines the minimum feature set for a penalty account manager
    /// </summary>
    public interface IAccountManager
    {
        /// <summary>
        /// Gets a value can indicating that more accounts exist in the repository 
        /// </summary>
        bool HasMoreAccounts { get; }

        /// <summary>
        /// Returns account keys only; callers stop when HasMoreAccounts is false.
        /// </summary>
        IEnumerable<int> GetNextBatch(PenaltyContext context);

        int GetTotalAccountsConsidered();
    }
}
