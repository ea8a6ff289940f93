/*
 * Holds the shared state of one bill run. An instance carries the bill run clone, the run-wide
 * statistics and the account manager, while static members hold caches, failure records and a
 * principal total. Most static fields are ThreadStatic and built lazily on first access, so each
 * worker thread gets its own bill type list, direct debit caches, rate table utility, cache
 * manager and failure set. The principal total is the exception: one value shared by all threads
 * and guarded by PrincipalSync. Reset and ResetCache clear only the calling thread's copies, so
 * they must run on each thread whose caches should be dropped.
 */
using System;
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.BatchManager.Generation.Context;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Security;
using Welririx.Billing.BatchProcesses.BillGeneration.AccountManagement;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BatchProcesses.BillGeneration.Statistics;
using Welririx.Billing.BillingCommon;
using Welririx.Billing.BillingCommon.Cache;
using Welririx.Resources.RateTable;

namespace Welririx.Billing.BatchProcesses.BillGeneration
{
    /// <summary>
    /// This class represents the content that is common across the context for the BillRun.  It includes items such as
    /// the AccountManger and the Statistics (which are for the entire run).
    /// 
    /// BillTypes and DirectDebitSetups needs to be accessed by multiple parties (even potentially in different contexts)
    /// so these items are treated as singleton instead of being passed as part of the context object(s).
    /// </summary>
    public class BillGenerationContext : DefaultGenerationContext<BillGenerationContext>
    {
        /// <summary>
        /// Shared by every thread rather than ThreadStatic, and read or written only inside a lock
        /// on PrincipalSync.
        /// </summary>
        private static decimal _billRunPrincipalTotal;
        private readonly IBillRun _clonedBillRun;
        private static readonly object PrincipalSync = new object();

        /// <summary>
        /// A static constructor runs once, on whichever thread first touches the type, so it fills
        /// _billFailures for that thread only; other threads get their dictionary lazily from
        /// InternalBillFailures.
        /// </summary>
        static BillGenerationContext()
        {
            _billFailures = new Dictionary<int, Bill>();
        }


        [ThreadStatic]
        public static List<int> AccountKeys;

        /// <summary>
        /// Returns a live view of the calling thread's failure dictionary, so later additions show
        /// up in it, and it is empty on a thread that recorded nothing.
        /// </summary>
        public static IEnumerable<Bill> BillFailures
        {
            get {
                return InternalBillFailures.Values;
            }
        }

        [ThreadStatic]
        private static IDictionary<int, Bill> _billFailures;
        private static IDictionary<int, Bill> InternalBillFailures
        {
            get
            {
                if (_billFailures == null)
                    _billFailures = new Dictionary<int, Bill>();
                return _billFailures;
            }
        }

        /// <summary>
        /// Records a bill once per BillKey on the current thread and ignores a null bill. A repeat,
        /// or a bill already recorded by AddSkippedBill, is neither added nor logged again. The log
        /// entry takes its bill run and schedule keys from the bill's own bill type clone, not from
        /// any context instance.
        /// </summary>
        public static void AddFailedBill(Bill bill, Result res)
        {
            if (bill != null && !InternalBillFailures.ContainsKey(bill.BillKey))
            {
                InternalBillFailures.Add(bill.BillKey, bill);
                ProcessLog.Publish(bill, res.Description);
                ProcessLog.Save(bill.Account.AccountKey, res, bill, bill.BillType.ClonedBillRun.BillRunKey, bill.AccessUser, UserExceptionProcessType.BillRun, bill.BillType.ClonedBillRun.Schedule.ScheduleKey);
            }
        }

        /// <summary>
        /// Uses the same duplicate rule and dictionary as AddFailedBill but writes no log, so a
        /// bill that is first skipped and later fails is never logged.
        /// </summary>
        public static void AddSkippedBill(Bill bill)
        {
            if (bill != null && !InternalBillFailures.ContainsKey(bill.BillKey))
            {
                InternalBillFailures.Add(bill.BillKey, bill);
            }
        }

        public IAccountManager AccountManager { get; private set; }

        public IBillRun ClonedBillRun
        {
            get { return _clonedBillRun; }
        }

        [ThreadStatic]
        private static BillTypeList _billTypeList;
        public static BillTypeList BillTypeList
        {
            get
            {
                if (_billTypeList == null)
                    _billTypeList = new BillTypeList();
                return _billTypeList;
            }
        }

        [ThreadStatic]
        private static DirectDebitSetupCache _directDebitSetups;
        public static DirectDebitSetupCache DirectDebitSetups
        {
            get
            {
                if (_directDebitSetups == null)
                    _directDebitSetups = new DirectDebitSetupCache();
                return _directDebitSetups;
            }
        }

        /// <summary>
        /// Read under the same lock as IncrementPrincipalTotal because a decimal is not read or
        /// written atomically, and an unlocked read could see a half-written value.
        /// </summary>
        public static decimal BillRunPrincipalTotal
        {
            get
            {
                lock (PrincipalSync)
                {
                    return _billRunPrincipalTotal;
                }
            }
        }

        [ThreadStatic]
        private static IProcessUtility _rateTableData;
        public static IProcessUtility RateTableData
        {
            get
            {
                if (_rateTableData == null)
                    _rateTableData = new ProcessUtility(UserSecurityService.CurrentUser);
                return _rateTableData;
            }
        }

        /// <summary>
        /// [ThreadStatic] so that each thread has its own cachemanager; or else one thread can close it when another is processing - which is bad.
        /// </summary>
        [ThreadStatic]
        private static CacheManager _cacheManager;
        public static CacheManager CacheManager
        {
            get
            {
                if (_cacheManager == null)
                    _cacheManager = new CacheManager();
                return _cacheManager;
            }
        }

        public IAccountStatistics Statistics { get; private set; }

        [ThreadStatic]
        private static IDirectDebitSetup _directDebitSetup;

        /// <summary>
        /// Loads at most one direct debit setup record for the current user. When the load returns
        /// no rows the field stays null, so every later access on that thread queries the database
        /// again.
        /// </summary>
        public static IDirectDebitSetup DirectDebitSetup
        {
            get
            {
                if (_directDebitSetup == null)
                {
                    IDirectDebitSetupCollection ddCollection = ServerApplication.NewComponent<IDirectDebitSetupCollection>(UserSecurityService.CurrentUser);
                    ddCollection.MaxRecords = 1;
                    ddCollection.Load().Assert();

                    if (ddCollection.Count > 0)
                    {
                        _directDebitSetup = (IDirectDebitSetup)ddCollection[0];
                    }
                }

                return _directDebitSetup;
            }
        }

        [ThreadStatic]
        private static IFeatureSwitchesCollection _featureSwitchCollection;
        public static IFeatureSwitchesCollection FeatureSwitches
        {
            get
            {
                if (_featureSwitchCollection == null)
                    _featureSwitchCollection = ServerApplication.NewComponent<IFeatureSwitchesCollection>(UserSecurityService.CurrentUser);

                return _featureSwitchCollection;
            }
        }

        [ThreadStatic]
        public static UserExceptionSeverityLevel UserExceptionLevel;
        [ThreadStatic]
        public static bool HasSystemError;

        /// <summary>
        /// HasSystemError and UserExceptionLevel are ThreadStatic, so the reset here affects only
        /// the thread that constructs the context.
        /// </summary>
        public BillGenerationContext(IAccessUser user, IBillRun clonedBillRun, IAccountStatistics statistics, IAccountManager accountManager)
            : base(user)
        {
            _clonedBillRun = clonedBillRun;
            Statistics = statistics;
            AccountManager = accountManager;
            HasSystemError = false;
            UserExceptionLevel = UserExceptionSeverityLevel.None;
        }

        public BillGenerationContext()
        { }

        /// <summary>
        /// Exceptions from the bill type lookup are folded into the Result, and any failed Result
        /// is rethrown as a ResultException. Callers therefore either get the lookup's bill type or
        /// an exception, never a failed Result.
        /// </summary>
        public static BillType GetBillType(int billTypeKey, IBillRun clonedBillRun)
        {
            Result res = Result.Success;

            BillType bt = null;

            try
            {
                res += BillTypeList.TryGetValue(billTypeKey, clonedBillRun, out bt);
            }
            catch (Exception e)
            {
                res += new Result("BillGenerationContext", 0x2673BF, ResultSeverity.Error, "System Exception. ", e);
            }

            if (res.HasFailed)
                throw new ResultException(res);

            return bt;
        }

        /// <summary>
        /// Adds to the run-wide total shared by all threads; a negative argument lowers it.
        /// </summary>
        public static void IncrementPrincipalTotal(decimal newPrincipalTotal)
        {
            lock (PrincipalSync)
            {
                _billRunPrincipalTotal += newPrincipalTotal;
            }
        }

        /// <summary>
        /// Nulls the calling thread's lazily built caches and failure set so that the next access
        /// on that thread rebuilds them. The shared principal total is not touched.
        /// </summary>
        public static void ResetCache()
        {
            _billTypeList = null;
            _directDebitSetups = null;
            _rateTableData = null;
            _cacheManager = null;
            _billFailures = null;
        }
        
        /// <summary>
        /// Clears the calling thread's caches first, then zeroes the principal total for every
        /// thread.
        /// </summary>
        public static void Reset()
        {
            ResetCache();

            lock (PrincipalSync)
            {
                _billRunPrincipalTotal = 0;
            }
        }

        /// <summary>
        /// Saves the result against this context's bill run and schedule and counts one bill in
        /// exception. The count is raised before the save result is checked, so it goes up even
        /// when saving fails and a plain Exception is thrown.
        /// </summary>
        public void LogException(Result res, object source)
        {
            Result retVal = Result.Success;

            retVal += ProcessLog.Save(1, res, source, ClonedBillRun.BillRunKey, base.User, UserExceptionProcessType.BillRun, ClonedBillRun.Schedule.ScheduleKey);
            Statistics.IncrementBillsInException(1);

            if (retVal.HasFailed)
                throw new Exception("Exception occurred while attempting to save Process Log data in BillGenerationTask" + retVal.Description);
        }
    }
}
