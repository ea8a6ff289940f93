using System;
using System.Collections.Generic;
using System.Linq;
using Welririx.Core;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.DirectDebit.Tasks
{
	/// <summary>
	/// Prenotes each listed bank account. Failures of single accounts are logged and turn the
	/// result into a warning, while an unexpected exception stops the loop.
	/// </summary>
	public class PrenoteTask
		: WelririxContextTask
	{
		#region Constructor(s)...
		public PrenoteTask(
			DirectDebitContext context,
			List<PrenoteAccount> prenoteAccounts
			)
			: base(context)
		{
			this._preNoteAccounts = prenoteAccounts;
			// The task keeps the context's process base and subscribes to its BatchCompleted
			// event, so that event reports progress for this task.
			this._processBase = context.DDRProcessBase;
			//Register Events
			this._processBase.BatchCompleted += new EventHandler<EventArgs>(BatchCompleted); 
		}
		#endregion

		#region Public Methods ...
		public List<PrenoteAccount> DDPreNoteAccounts
		{
			get{ return this._preNoteAccounts;}
			internal set{ this._preNoteAccounts = value;}
		}


		public DirectDebitContext DDContext
		{
			get{ return ( DirectDebitContext ) this.Context;}
		}


		public override void OnAfterInvoke(object source, BatchTaskEventArgs e)
		{
			if(
				this.Successors != null
				)
			{
				// Successor prenote tasks receive the same account list.
				foreach( IOrderedBatchTask task in this.Successors )
				{
						if(
						task is PrenoteTask
						)
					{
						( ( PrenoteTask ) task ).DDPreNoteAccounts = this.DDPreNoteAccounts;
					}
				}
			}

			base.OnAfterInvoke(
				source,
				e
				);
		}

		public override void Invoke()
		{
			Result invocationResult = Result.Success;
			// Once the flag is set to true it should never be false
			bool isAnyAccountFailed = false;

			if( base.IsHalting == false )
			{
				// This reads the same run data object that is updated after the loop.
				DDRProcessDataBase prenoteData =
					this._processBase.DDRunProcessData;

				if( this.DDPreNoteAccounts != null )
				{
					// The ParentCondition is cloned for the sake of the tasks. So, keep on
					// noting the number of accounts we have processed......
					// Do we need to worry about high frequent updation ?
					for(
						int index = 0, count = this.DDPreNoteAccounts.Count;
						index < count;
						index++
						)
					{
						if( base.IsHalting )
						{
							break;
						}

						Result tempInvocationResult = Result.Success;

						try
						{
							DDRPreNoteBankAccount ddrPreNoteBankAccount =
								this.DDPreNoteAccounts[ index ].PrenoteBankAccount;

							if( ddrPreNoteBankAccount != null )
							{
								ProcessLog.Publish(
									"PrenoteTask.Invoke()",
									string.Concat(
									"BankAccountKey to PreNote=",
									ddrPreNoteBankAccount.BankAccountKey
									)
									);

								tempInvocationResult +=
									this._processBase.ProcessPreNoteBankAccount (
									ddrPreNoteBankAccount
									);

								// A failed prenote marks the account with a system exception so it
								// can be identified later.
								if( tempInvocationResult.HasFailed)
								{
									// Set the exception in the account,we do not know what happened....
									ddrPreNoteBankAccount.Exception = DDRExceptionType.System;
								}
							} // end of if ( NULL BankAccount ) 
							else
							{
								// A null account reaches the failure block below, which logs
								// it; there is no account to mark.
								tempInvocationResult +=
									new Result(
									this,
									1364999,
									ResultSeverity.Error,
									"ProcessBankAccountsToPreNote(): NULL BankAccount."
									);
							} // end of if ( NULL BankAccount ) 


							if(
								tempInvocationResult.IsSuccess == false
								)
							{
								ProcessLog.Publish(
									"PrenoteTask.Invoke()",
									string.Concat(
									"Error while processing BankAccountKey ",
									ddrPreNoteBankAccount != null ? ( object ) ddrPreNoteBankAccount.BankAccountKey : null,
									" to PreNote. ",
									Converter.ResultToString(
									tempInvocationResult)
									)
									);

								this.DDContext.LogException(
									tempInvocationResult,
									this
									);

								// Once set, this flag stays true for the rest of the run and makes
								// the final result a warning.
								isAnyAccountFailed = true;
							}
						}
						catch( Exception ex )
						{
							// Only an exception is added to the task result, and it stops
							// processing of the remaining accounts.
							invocationResult += new Result(
													this,
													1364998,
													ResultSeverity.Error,
													            ex);

							this.DDContext.LogException(
								tempInvocationResult,
								this
								);

							// It has failed......
							// We cannot continue processing next dateEDBankAccounts......
							break;
						}
					} // end of for-( for ( Count ) )--------

					// We are here because we have sucessfully processed the ExtractDate
					this._processBase.DDRunProcessData.DDRunPreNoteBanksCount +=
						prenoteData.DDRunPreNoteBankAccounts.Count;
				}
				else
				{
					// The message refers to the process data, but this branch runs only when the
					// account list is null.
					invocationResult +=
						new Result(
						this,
						1364999,
						ResultSeverity.Error,
						"Invoke(): NULL DDRProcessDataBase in Invoke."
						);

					this.DDContext.LogException(
						invocationResult,
						this
						);
				}

				// We should be done with the process be default we do not set the flag Invocation result..But.....
				if(
					invocationResult.IsSuccess
					)
				{
					// We are here means everything went right.
					// Now there is chance that the isAnyTaskFailed was set because one or more accounts have failed.
					if( isAnyAccountFailed == true )
					{
						invocationResult = new Result(
							0,
							ResultSeverity.Warning,
							"At least one account has encountered an error during processing"
							);                    
					}
				}
			}

			// When the result is not set....
			// Or The result is success but the isAnyFailed is set to true 
			// We have to do something more....Eg: Should we mark the DD Run Failed.
			// Some kind of visual identifiers becomes neccessary.....
			base.LastInvocationResult = invocationResult;
		}

		#region Event Handler
		void BatchCompleted(object sender, EventArgs e)
		{
			InternalOnProgressChanged(
						sender,
						new BatchTaskProgressEventArgs(
						( IBatchTask ) this
						)
					);
		}
		#endregion
		#endregion

		#region Private Members ...
		private List<PrenoteAccount> _preNoteAccounts;

		private DDRProcessBase _processBase;
		#endregion
	}
}
