/*
 * Adds one batch's entry-run figures to the stored delinquency run record. Only the run key is
 * kept from construction. Each update builds a new run component, loads it by that key and adds to
 * the stored counters, so repeated calls accumulate rather than overwrite. Both updates publish a
 * log line whether or not the load and save succeeded.
 */
using System;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.Statistics
{
    /// <summary>
    /// Utility class for modifying EntryAccount statistics of a DelinquencyRun object.
    /// </summary>
    public class EntryAccountStatistics : BaseAccountStatistics
    {
        private readonly int _runKey;

        /// <summary>
        /// Constructor of the object.
        /// </summary>
        public EntryAccountStatistics(IDelinquencyRun delinquencyRun)
            : base(delinquencyRun)
        {
            _runKey = delinquencyRun.DelinquencyRunKey;
        }

        protected override Result Update(DelinquencyStatisticsContext context)
        {
            Result result = Result.Success;
            // The run is loaded fresh under the statistics context's user, so each addition starts
            // from whatever values are stored at load time.
            IDelinquencyRun delinquencyRun = ServerApplication.NewComponent<IDelinquencyRun>(context.User);
            delinquencyRun.DelinquencyRunKey = _runKey;
            result = delinquencyRun.LoadByKey();
            if (result.IsSuccess)
            {
                // Counters are added to, not set: a stored NumberOfEntryAccounts of 40 and a
                // context count of 10 save as 50.
                delinquencyRun.NumberOfExceptions += context.NumberExceptions;
                delinquencyRun.NumberOfEntryAccounts += context.NumberDelinquencies;
                // The start time is copied from the run's initiated time and the end time is
                // stamped on every call, so the last batch to update sets the end.
                delinquencyRun.StartEntryRun = delinquencyRun.InitiatedDateTime;
                delinquencyRun.EndEntryRun = DateTime.Now;
                result += delinquencyRun.Update();
            }
            ProcessLog.Publish(this, result.Description + ":Updated Delinquency Entry statistics for the run=" + _runKey);
            return result;
        }

        protected override Result UpdateTotal(IAccessUser accessUser)
        {
            Result result = Result.Success;
            IDelinquencyRun delinquencyRun = ServerApplication.NewComponent<IDelinquencyRun>(accessUser);
            delinquencyRun.DelinquencyRunKey = _runKey;
            result = delinquencyRun.LoadByKey();
            if (result.IsSuccess)
            {
                // TotalAccounts comes from the base class and is added to the stored total the
                // same way.
                delinquencyRun.TotalNumberOfAccounts += TotalAccounts;
                result += delinquencyRun.Update();
            }
            ProcessLog.Publish(this, result.Description + ":Updated Delinquency Entry statistics(TTL) for the run=" + _runKey);
            return result;
        }
    }
}
