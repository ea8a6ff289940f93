/*
 * Generation context for a delinquency run that carries the run criteria, the account statistics
 * and a milestone manager built from those criteria. The milestone manager is created on first
 * access, and the timing logger is kept separately for each thread.
 */
namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{
    using System;

    using Welririx.Billing.BatchProcesses.DelinquencyRun.Statistics;
    using Welririx.Core.AccessControl;
    using Welririx.Core.BatchManager.Generation.Context;

    public class DelinquencyContext : DefaultGenerationContext<DelinquencyContext>
    {
        private AccountDelinquencyManager _milestoneManager;

        /// <summary>
        /// ThreadStatic gives each thread its own logger, so the lazy creation below needs no
        /// locking; on each thread the field starts as null.
        /// </summary>
        [ThreadStatic]
        private static TimeLogger _timeLogger;

        public static TimeLogger TimeLogger
        {
            get 
            {
                if (_timeLogger == null)
                {
                    _timeLogger = new TimeLogger();
                }

                return _timeLogger;
            }
        }

        public IDelinquencyRunCriteria RunCriteria { get; set; }


        public AccountDelinquencyManager MilestoneManager
        {
            get 
            {
                // The manager is created on first use, so RunCriteria must be set before this is
                // read; a later change to RunCriteria does not rebuild it.
                if (_milestoneManager == null)
                {
                    _milestoneManager = new AccountDelinquencyManager(RunCriteria);
                }

                return _milestoneManager;
            }
        }

        public IAccountStatistics Statistics { get; private set; }

        public DelinquencyContext(IAccessUser user, IDelinquencyRunCriteria runCriteria, IAccountStatistics statistics)
            : this(user)
        {
            RunCriteria = runCriteria;
            Statistics = statistics;
        }

        public DelinquencyContext(IAccessUser user)
            : base(user)
        {
        }

        public DelinquencyContext()
        {
        }
    }
}
