/*
 * Collects results from concurrent reconcile batches. Account keys are appended under a lock on
 * the list, the reconciled count is added atomically, and FinalizeReconcileTask later reads the
 * keys through AccountKeys.
 */
using System.Collections.Generic;
using System.Threading;

namespace Welririx.Billing.BatchProcesses.Reconcile
{
    public class ReconcileRunStatus
    {
        private List<int> _accountKeys = new List<int>();
        /// <summary>
        /// This returns the list itself, not a copy, so it reflects every merge made so far.
        /// </summary>
        public IEnumerable<int> AccountKeys { get { return _accountKeys; } }

        public void MergeAccountKeys(IEnumerable<int> keys)
        {
            lock (_accountKeys)
            {
                _accountKeys.AddRange(keys);
            }
        }

        private int _accountsReconciled;
        public int AccountsReconciled { get { return _accountsReconciled; } }
        public void IncrementAccountsReconciled(int numberToIncrement)
        {
            Interlocked.Add(ref _accountsReconciled, numberToIncrement);
        }

    }
}
