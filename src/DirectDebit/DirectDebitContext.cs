using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchProcessing;
using Welririx.Core.BatchManager.Generation;
using Welririx.Core.BatchManager.Generation.Context;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
    /// <summary>
    /// A generation context for <see cref="DirectDebitGeneration"/>.
    /// </summary>
    public class DirectDebitContext : DefaultGenerationContext<DirectDebitContext>
    {
        private readonly IDirectDebitRun _clonedDDRun;
        private DDRExtractDateCollection _ExtractDateBatches;
        private DDRPreNoteBankAccountCollection _PrenoteAccounts;
        private DDRProcessBase _DDRProcessBase;
        private int _commitNumber;

        /// <summary>
        /// Constructor accepting all necessary objects.
        /// </summary>
        /// <param name="user">The user whose credentials are to be used for the process.</param>
        /// <param name="processBase">Data class for accounts</param>
        /// <param name="clonedDDRun">The clone of the DDRun.</param>
        /// <param name="commitNumber">Commit number.</param>
        public DirectDebitContext(IAccessUser user, DDRProcessBase processBase, IDirectDebitRun clonedDDRun, int commitNumber)
            : base(user)
        {
            _commitNumber = commitNumber;
            _DDRProcessBase = processBase;
            _ExtractDateBatches = processBase.DDRunProcessData.DDRunExtractDates;
            _PrenoteAccounts = processBase.DDRunProcessData.DDRunPreNoteBankAccounts;
            _clonedDDRun = clonedDDRun;
        }

        /// <summary>
        /// Constructor accepting no parameters.
        /// </summary>
        public DirectDebitContext()
        {
        }

        /// <summary>
        /// The number of items per task batch; the generator also sets it as the manager's batch
        /// size.
        /// </summary>
        public int CommitNumber
        {
            get { return _commitNumber; }
        }

        /// <summary>
        /// Collection of extractDate batches
        /// </summary>
        public DDRExtractDateCollection ExtractDateBatches
        {
            get { return _ExtractDateBatches; }
        }

        /// <summary>
        /// Collection of PrenoteAccounts
        /// </summary>
        public DDRPreNoteBankAccountCollection PrenoteAccounts
        {
            get { return _PrenoteAccounts; }
        }

        public DDRProcessBase DDRProcessBase
        {
            get { return _DDRProcessBase; }
        }

        /// <summary>
        /// The cloned DD Run for logging purposes
        /// </summary>
        public IDirectDebitRun ClonedDDRun
        {
            get { return _clonedDDRun; }
        }

        public void LogException(Result res, object source)
        {
            // Uses 1 as the account value when no specific account failed.
            LogException(res, source, 1);
        }

        /// <summary>
        /// Saves the failure under the cloned run's key and schedule, always as pre-note direct
        /// debit processing; a failed save throws, so log failures are never silent.
        /// </summary>
        public void LogException(Result res, object source, int failedAccount)
        {
            Result result = Result.Success;
            result += ProcessLog.Save(failedAccount, res, source, _clonedDDRun.DirectDebitRunKey, base.User, UserExceptionProcessType.Pre_Note_Direct_Debit_Batch_Processing, _clonedDDRun.Schedule.ScheduleKey);
            if(result.HasFailed)
                throw new Exception("Exception occurred while attempting to save Process Log data in DirectDebitGenerationTask" + result.Description);
        }
    }
}
