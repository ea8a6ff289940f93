using System;
using System.Collections.Generic;

using Welririx.Core;

using Welririx.Core.AccessControl;
using Welririx.Core.BatchManager;
using Welririx.Core.BatchManager.Generation;
using Welririx.Core.BatchManager.Generation.States;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Scheduling;

using Welririx.Billing.BillingCommon;
using Welririx.Billing.BatchProcesses.PaymentPosting.Tasks;

namespace Welririx.Billing.BatchProcesses.PaymentPosting {
	public class PaymentGenerator : WelririxGenerator<PaymentPostingContext> {

		private bool _hasErrorOccured = false;
		private Result _errorResult = Result.Success;
		private int _commitNumber = 1;
        /// <summary>
        /// The run key given to the constructor is passed to the default context and to every
        /// per-task context.
        /// </summary>
        private readonly int _runKey = 1;
		#region Constructors
		public PaymentGenerator(IPaymentBatchCollection payBatches, short numberOfWorkers, int commitNumber, int runKey)
            : base(numberOfWorkers, null, null) {

			if (payBatches == null) {
				throw new ArgumentNullException("payBatches", "A valid IPaymentBatchCollection must be provided for the generation process");
			}

            this._runKey = runKey;
			// If no context is provided, use the default where possible
			this.DefaultContext = new PaymentPostingContext(payBatches.UserInfo, payBatches, _runKey);

			this.State = new Welririx.Billing.BatchProcesses.PaymentPosting.States.DefaultState();
			
			_commitNumber = commitNumber;


		}
		#endregion

		protected override void OnTaskError(object source, BatchTaskEventArgs e) {
			// Only the last failing task's result is kept; earlier error results are overwritten.
			this._hasErrorOccured = true;
			this._errorResult = ((WelririxContextTask)e.Task).LastInvocationResult;
			ProcessLog.Publish(this.ToString(), " Post Payment task Run process ended with errors from task " + e.Task.GetType().Name);
			
		}

		#region Methods

		public override void Generate() {
			
			try {
				try {
					// PaymentManager is static and shared, so it is set up before the base run and
					// always reset in finally, so the next run starts clean.
					PaymentManager.TaskBatchSize = _commitNumber;
					PaymentManager.PaymentBatches = DefaultPaymentPostingContext.PaymentBatches;
					base.Generate();
				}
				catch (Exception exception) {
					string errorMessage = Converter.ExceptionToString(exception);
					ProcessLog.Publish(this, errorMessage);
					// Exceptions are rethrown as ResultException carrying the formatted exception
					// text.
					throw new ResultException(new Result(0, ResultSeverity.Error, errorMessage));
				}
			}
			finally {
				PaymentManager.Reset();
			}

			// Task errors do not stop generation; they are raised only after all work has finished
			// and the manager has been reset.
			if (this._hasErrorOccured == true) {
                throw new ResultException(this._errorResult);
			}
		}
		#endregion
		#region Context

		/// <summary>
		/// return the default generation context for this process increasing the default tasks created
		/// </summary>
		private PaymentPostingContext DefaultPaymentPostingContext {
			get 
            {
				return (PaymentPostingContext)base.DefaultContext;
			}
		}


		/// <summary>
		/// return tasks toi be enqueued when this part of the state was run
		/// </summary>
		/// <param name="stage">which part of the state was run</param>
		/// <returns>tasks for the state stage</returns>
		protected override System.Collections.Generic.List<IBatchTask> GetTasksToEnqueue(GeneratorStage stage)
        {
			List<IBatchTask> stageTasks = this.GetTasksFromRunState(stage);
			var tasksToEnqueue = new List<IBatchTask>();

			if (stageTasks == null) {
				return null;
			}

            foreach (IBatchTask task in stageTasks) 
            {
				var welririxContextTask = task as WelririxContextTask;

				if (welririxContextTask != null && welririxContextTask.Context == null)
					welririxContextTask.Context = this.GetContext();

				var paymentPostingTask = task as PaymentPostingTask;

				if (paymentPostingTask != null) {

					// When payments run out, the remaining tasks in this stage are dropped, not
					// queued empty.
					if (PaymentManager.HasMorePayments == false)
						break;

					var paymentBatches = PaymentManager.GetNextPaymentBatch(welririxContextTask.Context.User);

					// A task is queued only when it gets at least one payment batch.
					if (paymentBatches != null && paymentBatches.Count > 0) {
						paymentPostingTask.Batches = paymentBatches;
						tasksToEnqueue.Add(paymentPostingTask);
					}

				}
				else {
					tasksToEnqueue.Add(task);
				}
			}

			return tasksToEnqueue;
		}

		/// <summary>
		/// Override the base to create a new context for each task creation.
		/// We want to run in concurrent mode, so each context is going to have a different user other than the run user
		/// A preferable method would be to clone the default context and change the user of the clone
		/// </summary>
		/// <returns></returns>
		private PaymentPostingContext GetContext() {

			// Each task gets its own user built on a clone of the run user's provider, so
			// concurrent workers do not share one database provider.
			IAccessUser accessUser = this.DefaultContext.User;
			IAccessUser user = WelririxUtilities.CreateAccessUser(accessUser.UsersDefaultProvider.Clone() as CDBProvider, accessUser.UserName);
			return new PaymentPostingContext(user, this.DefaultPaymentPostingContext.PaymentBatches, _runKey);

		}
		#endregion
	}
}
