/*
 * Holds run totals that many worker tasks update at once: counts of accounts considered, accounts
 * processed and bills in exception, the summed penalty amount, and start and stop times. Counts
 * are added with Interlocked.Add. The decimal total is changed and read under a lock, because
 * Interlocked has no decimal overloads.
 */
using System;
using System.Threading;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Statistics
{
    public class AccountStatistics : IAccountStatistics
    {
        private readonly object _accountsConsideredSync = new object();
        private readonly object _accountsProcessedSync = new object();
        private readonly object _billsExceptionSync = new object();
        private readonly object _penaltySync = new object();
        private int _totalAccountsConsidered;
        private int _totalAccountsProcessed;
        private int _totalBillsInException;
        /// <summary>
        /// Both times hold NullDefault.DateTimeDefault until the generator sets them at the
        /// Initialize and PostProcess stages.
        /// </summary>
        private DateTime _startDateTime = NullDefault.DateTimeDefault;
        private DateTime _stopDateTime = NullDefault.DateTimeDefault;
        private decimal _penaltyTotal;

        public bool IsComplete { get; set; }

        public int TotalAccountsConsidered
        {
            get { return _totalAccountsConsidered; }
        }

        public int TotalAccountsProcessed
        {
            get { return _totalAccountsProcessed; }
        }

        public int TotalBillsInException
        {
            get { return _totalBillsInException; }
        }

        public DateTime StartDateTime
        {
            get { return _startDateTime; }
            set { _startDateTime = value; }
        }

        public DateTime StopDateTime
        {
            get { return _stopDateTime; }
            set { _stopDateTime = value; }
        }

        public decimal PenaltyTotalAmount
        {
            get
            {
                lock (_penaltySync)
                {
                    return _penaltyTotal;
                }
            }
        }

        /// <summary>
        /// The add is atomic, so concurrent calls with 3 and 4 give 7 with no update lost; a
        /// negative value lowers the count.
        /// </summary>
        public void IncrementTotalAccountsConsidered(int value)
        {
            Interlocked.Add(ref _totalAccountsConsidered, value);
        }

        public void IncrementAccountsProcessed(int value)
        {
            Interlocked.Add(ref _totalAccountsProcessed, value);
        }

        public void IncrementBillsInException(int value)
        {
            Interlocked.Add(ref _totalBillsInException, value);
        }

        /// <summary>
        /// The lock makes the read-add-write of the decimal a single step, and the getter takes the
        /// same lock so it reads a whole value.
        /// </summary>
        public void IncrementPenaltyTotal(decimal newPenaltyTotal)
        {
            lock (_penaltySync)
            {
                _penaltyTotal += newPenaltyTotal;
            }
        }
    }
}
