/*
 * Carries the shared state of one penalty run for the generation framework. It holds the cloned
 * penalty, which reversal code reaches through Bill.Account.Context, along with the account query
 * and its parameters, the chosen account keys, the loaded accounts and the statistics. The cache
 * manager is thread-static: each worker thread gets its own instance on first use, and ResetCache
 * clears only the calling thread's.
 */
using System;
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.BatchManager.Generation;
using Welririx.Core.BatchManager.Generation.Context;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Billing.BatchProcesses.PenaltyRun.Common;
using Welririx.Billing.BatchProcesses.PenaltyRun.Statistics;
using Welririx.Billing.BillingCommon.Cache;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.PenaltyRun
{
    public class PenaltyContext : DefaultGenerationContext<PenaltyContext>
    {
        private readonly IPenalty _clonedPenalty;
        [ThreadStatic] private static CacheManager _cacheManager;
        
        public string FetchAccountsQuery { get; set; }
        public DBParameterCollection Parameters { get; set; }
        public IEnumerable<int> AccountKeys { get; set; }
        public AccountList Accounts { get; internal set; }
        public IPenalty ClonedPenalty
        {
            get { return _clonedPenalty; }
        }
        /// <summary>
        /// Returns the cache manager for the current thread context
        /// </summary>
        public static CacheManager CacheManager
        {
            get
            {
                if (_cacheManager == null) _cacheManager = new CacheManager();
                return _cacheManager;
            }
        }
        public bool HasErrors { get; set; }
        public IAccountStatistics Statistics { get; private set; }

        public PenaltyContext(IAccessUser user, IPenalty clonedPenalty, IAccountStatistics statistics)
            : base(user)
        {
            _clonedPenalty = clonedPenalty;
            Statistics = statistics;
        }

        /// <summary>
        /// Leaves ClonedPenalty and Statistics null, so code that reads them needs a context built
        /// with the other constructor.
        /// </summary>
        public PenaltyContext()
        {
        }

        /// <summary>
        /// Resets the cache manager for the current thread context
        /// </summary>
        public static void ResetCache()
        {
            _cacheManager = null;
        }

        /// <summary>
        /// Each call replaces Accounts with a new list before loading, dropping any accounts loaded
        /// earlier.
        /// </summary>
        public Result LoadAccounts()
        {
            Accounts = new AccountList(this);
            return Accounts.LoadQualifiedAccounts();
        }
    }
}
