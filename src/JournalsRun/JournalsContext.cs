/*
 * Holds the shared state of a journal generation batch: the user, the cloned journal run, the
 * transaction table, the setup array, the fiscal and budget-number services and the transaction
 * manager. It creates one insert builder for journals the first time it is needed. LogException
 * saves results against the run and its schedule and throws if saving fails. DeepClone gives each
 * clone its own copy of the journal run and no transaction table.
 */
using System;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchManager.Generation.Context;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Data.StmtHandler.SqlBuilder;
using Welririx.Resources;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.JournalsRun
{
    public class JournalsContext : DefaultGenerationContext<JournalsContext>
    {
        public JournalsContext(IAccessUser user, IJournalRun clonedJournal, DataTable transactions, object[,] journalSetups, IFiscalService fiscalService, IBudgetNumberService budgetNumberService, TransactionManager transactionManager) : base(user)
        {
            _clonedJournal = clonedJournal;
            _transactions = transactions;
            _journalSetups = journalSetups;
            this.FiscalService = fiscalService;
            this.BudgetNumberService = budgetNumberService;
            this.TransactionManager = transactionManager;
        }

        /// <summary>
        /// Leaves every field null. LogException and DeepClone dereference the journal run, so they
        /// need an instance built with the full constructor.
        /// </summary>
        public JournalsContext()
        {
        }

        public IJournalRun ClonedJournal
        {
            get { return _clonedJournal; }
        }

        public DataTable Transactions
        {
            get { return _transactions; }
            // The internal setter lets a clone be given its own table after DeepClone clears it.
            internal set { _transactions = value; }
        }

        public object[,] JournalSetups
        {
            get { return _journalSetups; }
        }

        public IFiscalService FiscalService { get; private set; }

        public IBudgetNumberService BudgetNumberService { get; private set; }

        public TransactionManager TransactionManager { get; private set; }

        public IInsertSqlBuilder Builder
        {
            get
            {
                // The builder is created on first access and reused after that. BindIdentity is
                // turned off on it.
                if (_builder == null)
                {
                    _builder = base.User.UsersDefaultProvider.SqlBuilder.CreateInsertBuilder<IJournal>();
                    _builder.BindIdentity = false;
                    Builder.AfterExecution += delegate (object source, SqlBuilderExecutionResultArgs args)
                    {
                        var failures = args.GetResultFailures<DataRow>();

                        foreach (var failure in failures)
                        {
                        }
                    };
                }

                return _builder;
            }
        }

        public void LogException(Result res, object source)
        {
            Result result = Result.Success;
            // The log entry is keyed by the journal run key and the schedule key. If saving fails,
            // the thrown message carries the original result's description, not the save failure.
            result += ProcessLog.Save(1,
                                      res,
                                      source,
                                      _clonedJournal.JournalRunKey,
                                      base.User,
                                      UserExceptionProcessType.GenerationBatch,
                                      _clonedJournal.Schedule.ScheduleKey);
            if (result.HasFailed)
            {
                throw new Exception("Exception occurred while attempting to save Process Log data in JournalTask" + res.Description);
            }
        }

        protected override void DeepClone(JournalsContext clone)
        {
            // Clearing the table stops the clone from sharing the parent's DataTable. The journal
            // run is recloned under the clone's user.
            clone._transactions = null;
            clone._clonedJournal = _clonedJournal.CloneJournalRun(clone.User);
        }
        #region Private Members

        private IJournalRun _clonedJournal;
        private DataTable _transactions;
        /// <summary>
        /// The setup array is readonly and is set only by the full constructor.
        /// </summary>
        private readonly object[,] _journalSetups;
        private IInsertSqlBuilder _builder;

        #endregion
    }
}
