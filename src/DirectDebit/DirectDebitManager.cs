/*
 * Hands out direct-debit work to concurrent callers from two queues held in static state:
 * extract-date groups, one per call, and prenote bank accounts, up to TaskBatchSize per call. Each
 * queue has its own lock, flag and start counter. A caller first sets DDMExtractDateBatches or
 * DDMPrenoteAccounts, then calls the matching GetNext method until the matching HasMore flag turns
 * false. The Reset methods return that queue's state to its start. Items are taken from the front
 * of the collection and removed, so each call consumes what it returns.
 */
using System;
using System.Collections.Generic;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Billing.BillingCommon;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    public static class DirectDebitManager
    {
        private static int _lastDDRecordStart = 1;
        private static int _lastPrenoteRecordStart = 1;
        private static object _sync = new object();
        private static object _syncPrenote = new object();
        /// <summary>
        /// Declared volatile because its setter takes no lock, while LoadPrenoteAccount and
        /// CurrentBatchStartIndex read it under their locks.
        /// </summary>
        private static volatile int _batchSize;
        private static bool _hasMoreDDBill = true;
        private static bool _hasMorePrenoteAccount = true;
        private static DDRExtractDateCollection _extractDateBatches = null;
        private static DDRPreNoteBankAccountCollection _ddrPreNoteBankAccountCollection = null;

        #region Public Properties

        public static int TaskBatchSize
        {
            get { return _batchSize; }
            set { _batchSize = value; }
        }

        public static bool HasMoreDDBill
        {
            get { lock (_sync) { return _hasMoreDDBill; } }
            set { lock (_sync) { _hasMoreDDBill = value; } }
        }

        public static bool HasMorePrenoteAccount
        {
            get { lock (_syncPrenote) { return _hasMorePrenoteAccount; } }
            set { lock (_syncPrenote) { _hasMorePrenoteAccount = value; } }
        }
        /// <summary>
        /// Record number of the first bill in the last fetched batch
        /// </summary>
        public static int CurrentBatchStartIndex
        {
            get
            {
                lock (_sync)
                {
                    // With _lastDDRecordStart at 1 and a batch size of 50, start is -49 and 1 is
                    // returned. A start of exactly 0 is returned as 0.
                    int start = _lastDDRecordStart - TaskBatchSize;
                    return (start < 0 ? 1 : start);
                }
            }
        }

        public static int CurrentPrenoteStartIndex
        {
            get
            {
                lock (_syncPrenote)
                {
                    // Uses a fixed step of 100 rather than TaskBatchSize. With
                    // _lastPrenoteRecordStart at 1 this gives -99, which is returned as 1.
                    int start = _lastPrenoteRecordStart - 100;
                    return (start < 0 ? 1 : start);
                }
            }
        }

        public static DDRExtractDateCollection DDMExtractDateBatches
        {
            get 
            {
                lock (_sync)
                {
                    return _extractDateBatches;
                }
            }
            set
            {
                lock (_sync)
                {
                     _extractDateBatches = value;
                }
            }
         }

        public static DDRPreNoteBankAccountCollection DDMPrenoteAccounts
        {
            get
            {
                lock (_syncPrenote)
                {
                    return _ddrPreNoteBankAccountCollection;
                }
            }
            set
            {
                lock (_syncPrenote)
                {
                    _ddrPreNoteBankAccountCollection = value;
                }
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Returns null, not an empty list, once HasMoreDDBill is false; otherwise it returns what
        /// LoadExtractDateBatch builds. Holding _sync across the load keeps two callers from taking
        /// the same extract date.
        /// </summary>
        public static List<ExtractDateBatch> GetNextDDMExtractDateBatch(IAccessUser user)
        {
            try
            {
                List<ExtractDateBatch> extractDateBatches = null;
                lock (_sync)
                {
                    if (_extractDateBatches == null)
                    {
                        // Thrown inside the try, so it is logged and reaches the caller wrapped in
                        // a ResultException carrying a fatal Result, like any other failure.
                        throw new System.InvalidOperationException("You must set the DirectDebitAccount to process in the DirectDebitManager");
                    }

                    if (_hasMoreDDBill)
                    {
                        extractDateBatches = LoadExtractDateBatch(user);
                    }
                    else
                    {
                        ProcessLog.Publish("DirectDebitManager.GetNextDDMExtractDateBatch()", "Not retrieving more Extract Date batch, no more batch are available");
                    }
                }
                return extractDateBatches;
            }
            catch (Exception ex)
            {
                string logMessage = Converter.ExceptionToString(ex);
                ProcessLog.Publish("DirectDebitManager.GetNextDDMExtractDateBatch()", logMessage);
                throw new ResultException(new Result(0, ResultSeverity.FatalError, ex));
            }
        }

        /// <summary>
        /// Follows the extract-date method but uses _syncPrenote, so the two queues can be drained
        /// in parallel without blocking each other.
        /// </summary>
        public static List<PrenoteAccount> GetNextDDMPrenoteAccounts(IAccessUser user)
        {
            try
            {
                List<PrenoteAccount> prenoteAccount = null;
                lock (_syncPrenote)
                {
                    if (_ddrPreNoteBankAccountCollection == null)
                    {
                        throw new System.InvalidOperationException("You must set the PrenoteAccount to process in the DirectDebitManager");
                    }

                    if (_hasMorePrenoteAccount)
                    {
                        prenoteAccount = LoadPrenoteAccount(user);
                    }
                    else
                    {
                        ProcessLog.Publish("DirectDebitManager.GetNextDDMPrenoteAccounts()", "Not retrieving more Prenote Account batch, no more batch are available");
                    }
                }
                return prenoteAccount;
            }
            catch (Exception ex)
            {
                string logMessage = Converter.ExceptionToString(ex);
                ProcessLog.Publish("DirectDebitManager.GetNextDDMPrenoteAccounts()", logMessage);
                throw new ResultException(new Result(0, ResultSeverity.FatalError, ex));
            }
        }

        /// <summary>
        /// Reset variables for next batch fetching
        /// </summary>
        public static void ResetDirectDebitExtactDateBatch()
        {
            // Because the collection is cleared, the next GetNextDDMExtractDateBatch call throws
            // until a new collection is set.
            lock (_sync)
            {
                _lastDDRecordStart = 1;
                _hasMoreDDBill = true;
                _extractDateBatches = null;
            }
        }

        /// <summary>
        /// Reset variables for next batch fetching
        /// </summary>
        public static void ResetDirectDebitPrenote()
        {
            lock (_syncPrenote)
            {
                _lastPrenoteRecordStart = 1;
                _hasMorePrenoteAccount = true;
                _ddrPreNoteBankAccountCollection = null;
            }
        }

        #endregion

        #region private methods


        /// <summary>
        /// Must be called with _sync held. It wraps the first extract date in an ExtractDateBatch
        /// and removes it from the queue. The flag turns false on the call that removes the last
        /// one.
        /// </summary>
        private static List<ExtractDateBatch> LoadExtractDateBatch(IAccessUser user)
        {
            List<ExtractDateBatch> extractDateBatches = new List<ExtractDateBatch>();
            if (_extractDateBatches.Count > NullDefault.IntDefault)
            {
                DDRExtractDate batch = _extractDateBatches[0];
                extractDateBatches.Add(new ExtractDateBatch(batch));
                _extractDateBatches.Remove(batch);
                if (_extractDateBatches.Count == 0)
                    _hasMoreDDBill = false;
            }
            return extractDateBatches;
        }

        /// <summary>
        /// Must be called with _syncPrenote held.
        /// </summary>
        private static List<PrenoteAccount> LoadPrenoteAccount(IAccessUser user)
        {
            int count = 0;
            List<PrenoteAccount> prenoteAccounts = new List<PrenoteAccount>();

            // Count is tested first, so count only advances while accounts remain. With 250
            // accounts and a TaskBatchSize of 100, successive calls return 100, 100 and 50. A size
            // of 0 returns nothing.
            while (_ddrPreNoteBankAccountCollection.Count > 0 && count++ < TaskBatchSize)
            {
                DDRPreNoteBankAccount account = _ddrPreNoteBankAccountCollection[0];
                prenoteAccounts.Add(new PrenoteAccount(account));
                _ddrPreNoteBankAccountCollection.Remove(account);
            }

            // Checked after the loop, so the flag turns false on the call that takes the last
            // account, and also on any call made when the collection is already empty.
            if (_ddrPreNoteBankAccountCollection.Count == 0)
                _hasMorePrenoteAccount = false;

            return prenoteAccounts;
        }

        #endregion

    }
}
