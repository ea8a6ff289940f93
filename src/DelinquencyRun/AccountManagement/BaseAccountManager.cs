/*
 * Hands out account keys page by page to delinquency processing. On the first read of
 * HasMoreRecords, the subclass's pager is created under a lock. Its page size is capped at the
 * smaller of the system batch-update limit and the commit number, and for runs whose key exceeds 1
 * the total key count is added to the statistics. GetNextBatch advances the pager under the same
 * lock and wraps the page in a batch made by the subclass.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Statistics;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Core.Data.Paging;
using Welririx.Core.Data.Provider.Dialect;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement
{
    public abstract class BaseAccountManager : IAccountManager
    {
        private ListPager<int> _accountKeys;
        private readonly int _commitNumber;

        protected IAccessUser AccessUser { get; private set; }

        protected Dialect Dialect { get { return AccessUser.GetProvider().Dialect; } }
        public bool IsLoaded { get;  private set; }
        
        public bool HasMoreRecords
        {
            get
            {
                LoadDataInternal();
                // True when the pager holds keys and either has not paged yet or reports more
                // records.
                return _accountKeys.Count > 0 && (!_accountKeys.HasPaged.Value || _accountKeys.HasMoreRecords.Value);
            }
        }
        public IDelinquencyRunCriteria DelinquencyRunCriteria { get; private set; }
        public IAccountStatistics AccountStatistics { get; private set; }

        private readonly object _sync = new object();

        protected BaseAccountManager(IAccessUser accessUser, int commitNumber, IDelinquencyRunCriteria runCriteria, IAccountStatistics statistics)
        {
            AccessUser = accessUser;
            _commitNumber = commitNumber;
            DelinquencyRunCriteria = runCriteria;
            AccountStatistics = statistics;
        }

        protected abstract ListPager<int> CreateListPager();

        /// <summary>
        /// _accountKeys is null until LoadDataInternal runs, so HasMoreRecords must be read before
        /// the first call here.
        /// </summary>
        public IAccountBatch GetNextBatch(DelinquencyContext context)
        {
            IAccountBatch batch;
            lock (_sync)
            {
                // Paging and reading the page share the lock, so two callers never receive the
                // same page.
                _accountKeys.PageNext();
                batch = CreateAccountBatch(_accountKeys.List.Cast<int>().ToList());
            }
            return batch;
        }

        protected abstract IAccountBatch CreateAccountBatch(List<int> accountKeys);

        private void LoadDataInternal()
        {
            if (IsLoaded) return;

            lock (_sync)
            {
                // This is checked again inside the lock, so only one thread creates the pager when
                // several pass the first check together.
                if (IsLoaded) return;

                {
                    int maxRecordsCount = ServerApplication.SysConfig.MaxBatchUpdateLimit;

                    _accountKeys = CreateListPager();
                    // For example, a limit of 1000 and a commit number of 250 give pages of 250
                    // keys.
                    _accountKeys.MaxRecords = maxRecordsCount < _commitNumber ? maxRecordsCount : _commitNumber;
                    IsLoaded = true;
                    if (DelinquencyRunCriteria.RunKey > 1)
                    {
                        AccountStatistics.IncrementTotalAccounts(AccessUser, _accountKeys.GetTotalCount());
                    }
                }
            }
        }

        protected DataTable RunQuery(string query, DBParameterCollection parameters)
        {
            DataSet resultSet = null;
            DataServices.ExecSQL(AccessUser.GetProvider(), query, parameters, out resultSet).Assert();
            return resultSet.Tables[0];
        }
    }
}
