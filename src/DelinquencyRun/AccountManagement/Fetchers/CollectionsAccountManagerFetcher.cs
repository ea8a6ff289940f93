/*
 * Builds the account managers for a collections run once and then returns the same cached list.
 * CollectionsEntry gives only the entry manager and Advance gives only the advance manager.
 * CollectionsOnly gives both, entry first, and they share one statistics object. Any other
 * processing type gives an empty list.
 */
using System.Collections.Generic;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Statistics;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement.Fetchers
{
    public class CollectionsAccountManagerFetcher : IAccountManagerFetcher
    {
        private readonly ICollectionsRun _run;
        private IList<IAccountManager> _managers;

        public CollectionsAccountManagerFetcher(ICollectionsRun run)
        {
            _run = run;
        }

        public IList<IAccountManager> GetManagers()
        {
            if (_managers == null)
                _managers = GetList();
            return _managers;
        }

        private IList<IAccountManager> GetList()
        {
            IList<IAccountManager> collection = new List<IAccountManager>();
            // The statistics object is created once per list and passed to every manager, so their
            // counts accumulate in one place.
            IAccountStatistics statistics = new CollectionsAccountStatistics(_run);
            if (_run.ProcessingType == CollectionsProcessType.CollectionsEntry || _run.ProcessingType == CollectionsProcessType.CollectionsOnly)
                collection.Add(new CollectionsEntryAccountManager(_run, _run.UserInfo, statistics));

            if (_run.ProcessingType == CollectionsProcessType.Advance || _run.ProcessingType == CollectionsProcessType.CollectionsOnly)
                collection.Add(new CollectionsAdvanceAccountManager(_run, _run.UserInfo, statistics));

            return collection;
        }
    }
}
