/*
 * Reconciles a batch of accounts as a batch task. Invoke puts the context user's component into
 * batch mode and, if there are accounts, enters a billing process context for the reconcile run.
 * It then reconciles each account in turn and stops early when the task is halting. Accounts that
 * succeed and have no credits are recorded in AccountKeys. Failed accounts are logged and set a
 * shared error flag, which becomes a single Failure result at the end.
 */
using System.Collections.Generic;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchProcessing;

namespace Welririx.Billing.BatchProcesses.Reconcile.Tasks
{
	public class ReconcileTask : WelririxContextTask
	{
		public ReconcileTask()
			: base()
		{}

		public ReconcileTask(IAccountCollection accounts)
			: this (accounts,(ReconcileContext)null)
		{ }

		public ReconcileTask(IAccountCollection accounts, ReconcileContext context)
			: base(context)
		{
			Accounts = accounts;
			// The capacity covers the whole batch, but only accounts that reconcile successfully
			// without credits are added.
			AccountKeys = new List<int>(accounts.Count);
		}
        
		/// <summary>
		/// Gets the reconcile batch context
		/// </summary>
		public ReconcileContext Context {
			// Returns null when the base context is not a ReconcileContext, as happens with the
			// one-argument constructor, which passes a null context.
			get { return base.Context as ReconcileContext; }
			set { base.Context = value; }
		}

        public int AccountsReconciled { get; private set; }
		
        public IAccountCollection Accounts
		{
			get;
			private set;
		}
		
		public IList<int> AccountKeys
		{
			get;
			private set;
		}

		public override void Invoke()
		{
			var result = Result.Success;

			// A halting task does no work but still adds its Success result to
			// LastInvocationResult below.
			if (!IsHalting)
			{
				var hasErrors = false;

				//set component into batch operation
				var component = Context.User as IComponent;
				// These flags stay set for the whole loop and are reset to None in the finally
				// block, even if an exception escapes.
				component.BatchFlags = ComponentBatchFlags.BordBlocker | ComponentBatchFlags.Batch;
				
                try
				{
					if (Accounts != null)
					{
						BillingProcessContextService.EnterContext(new ReconcileRunContext(Context.ReconcileRunKey));

						foreach (IAccount account in Accounts)
						{
							//process stops if cancelled
							if (IsHalting)
							{
								break;
							}

							// hasErrors is passed by reference, so a failing account marks the
							// batch while the loop moves on to the next account.
							result += ReconcileSingleAccount(account, ref hasErrors);

							if (result.HasFailed)
							{
								break;
							}
						}
					}

					if(result.IsSuccess)
					{
						if (hasErrors)
						{
							// Failed accounts were only logged, so the batch reports one Failure
							// here rather than stopping at the first failed account.
							result = new Result(0, ResultSeverity.Failure, "At least one account has encountered an error during processing");
						}
					}
				}
				catch (System.Exception e)
				{
					result += new Result(this, 9063996, ResultSeverity.Critical, e);
					ProcessLog.Save((int)BillGeneration.BillGenerationErrors.SystemException, result, "ReconcileTask:Invoke", Context.ReconcileRunKey, Context.User, UserExceptionProcessType.ReconcileBilling, Context.ReconcileScheduleKey);
				}
				finally
				{
					//set batch component flag
					component.BatchFlags = ComponentBatchFlags.None;
					BillingProcessContextService.ExitContext();
				}
			}

			// Results build up across invocations through += instead of replacing the previous
			// one.
			LastInvocationResult += result;
		}

		/// <summary>
		/// Helper method to reconcile a single account
		/// </summary>
		private Result ReconcileSingleAccount(IAccount account, ref bool hasErrors)
		{
			var result = Result.Success;

			ProcessLog.Publish("ReconcileTask:Invoke", "ReconcileTask:Invoke Starting reconcile account #" + account.Number + ".");

			//reconcile account
			result += account.ReconcileAccount(System.DateTime.Now);

		    if (result.IsSuccess && !account.HasCredits)
		    {
                AccountKeys.Add(account.AccountKey);
		    }

			if (result.IsSuccess)
			{
                AccountsReconciled += 1;

                if (result.IsSuccess)
                {
                    ProcessLog.Publish("ReconcileTask:Invoke", "ReconcileTask:Invoke Successfully completed reconcile account #" + account.Number + ".");
                }
            }
			else
			{
                // A failed account is published, saved to the process log under its own account
                // key, and flagged through hasErrors.
                ProcessLog.Publish("ReconcileTask:Invoke", "Failure reconcile account #" + account.Number + ".");

				//log exception result message
                ProcessLog.Save(account.AccountKey, result, "ReconcileTask:Invoke", Context.ReconcileRunKey, Context.User, UserExceptionProcessType.ReconcileBilling, Context.ReconcileScheduleKey);

				//set flag exception
				hasErrors = true;
			}

			// Returns Success whatever happened to the account, so failures reach Invoke only
			// through hasErrors.
			return Result.Success;
		}
	}
}
