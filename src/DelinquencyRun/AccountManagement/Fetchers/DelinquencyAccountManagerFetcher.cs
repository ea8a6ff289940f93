/*
 * Builds and caches the account managers a delinquency run needs, chosen by its process type.
 * EntryOnly yields the entry manager, AdvanceOnly the advance manager, and EntryAndAdvance both,
 * with entry first. Any other process type gives an empty list.
 */
namespace Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement.Fetchers
{
    #region Using Directives

    using System.Collections.Generic;

    #endregion

    public class DelinquencyAccountManagerFetcher : IAccountManagerFetcher
    {
        private readonly IDelinquencyRun _run;

        private IList<IAccountManager> _managers;

        public DelinquencyAccountManagerFetcher(IDelinquencyRun run) 
        {
            _run = run;
        }

        /// <summary>
        /// The first call builds the list. Later calls return the same list instance without
        /// re-reading the run's process type.
        /// </summary>
        public IList<IAccountManager> GetManagers()
        {
            if (_managers == null)
            {
                _managers = GetList();
            }

            return _managers;
        }

        private IList<IAccountManager> GetList()
        {
            IList<IAccountManager> managerList = new List<IAccountManager>();
            // Both statistics objects are created on every build, even when only one manager is
            // added.
            Statistics.IAccountStatistics entryStat = new Statistics.EntryAccountStatistics(_run);
            Statistics.IAccountStatistics advanceStat = new Statistics.AdvanceAccountStatistics(_run);

            if (_run.DelinquencyProcessType == DelinquencyProcessType.EntryOnly
                || _run.DelinquencyProcessType == DelinquencyProcessType.EntryAndAdvance)
            {
                managerList.Add(new DelinquencyEntryAccountManager(_run, _run.UserInfo, entryStat));
            }

            if (_run.DelinquencyProcessType == DelinquencyProcessType.AdvanceOnly
                || _run.DelinquencyProcessType == DelinquencyProcessType.EntryAndAdvance)
            {
                managerList.Add(new DelinquencyAdvanceAccountManager(_run, _run.UserInfo, advanceStat));
            }

            return managerList;
        }
    }
}
