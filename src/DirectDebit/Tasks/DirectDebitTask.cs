using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.DirectDebit.Tasks
{
	/// <summary>
	/// Processes direct-debit bills one extract date at a time, stopping at the first date that
	/// fails and reporting a warning when any account or bill carries an exception.
	/// </summary>
	public class DirectDebitTask
		: WelririxContextTask
	{
		#region Constructor(s)...
		internal DirectDebitTask()
		{
		}

		public DirectDebitTask(
			DirectDebitContext context,
			List<ExtractDateBatch> ddExtractDateBatch
			)
			: base(context)
		{
			this._ddExtractDateBatch = ddExtractDateBatch;
			// The task keeps the context's process base and subscribes to its BatchCompleted
			// event, so that event reports progress for this task.
			this._processBase = context.DDRProcessBase;
			//Register Events
			this._processBase.BatchCompleted+=new EventHandler<EventArgs>(BatchCompleted); 
		}
		#endregion

		#region Public Methods ...
		public List<ExtractDateBatch> DDExtractDateBatchs
		{
			get { return this._ddExtractDateBatch; }
			internal set { this._ddExtractDateBatch = value; }
		}


		public DirectDebitContext DDContext
		{
			get { return ( DirectDebitContext ) this.Context; }
		}


		public override void OnAfterInvoke( object source, BatchTaskEventArgs e )
		{
			if(
				this.Successors != null
				)
			{
				// Successor direct-debit tasks receive the same extract-date list, so later tasks
				// in the chain work on the same data.
				foreach( IOrderedBatchTask task in this.Successors )
				{
						if(
						task is DirectDebitTask
						)
					{
						( ( DirectDebitTask ) task ).DDExtractDateBatchs = this.DDExtractDateBatchs;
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
			// Results are combined with +=, so a failure in one step stays in the result that
			// follows.
			Result invocationResult = Result.Success;
			// Once the flag is set to true, it should never go back to false.
			// as at least one of the sqinc numbers has failed
			bool isAnyAccountFailed = false;

			if( base.IsHalting == false )
			{
				if(
					this.DDExtractDateBatchs != null
					&& this._processBase != null
					)
				{
					// For all the days during (1...n) which we are asked to Processed the data.
                    for( int nExtractDateIndex = 0, nCount = this.DDExtractDateBatchs.Count;
						nExtractDateIndex < nCount;
						nExtractDateIndex++
						)
					{
						// Halting is checked before every date, account and bill, so a halt
						// request takes effect between units of work and not only at the start.
						if( base.IsHalting )
						{
							break;
						}

						Result invocationResultTemp = Result.Success;
						DDRExtractDate ddrExtractDate = null;

						try
						{
							ddrExtractDate = this.DDExtractDateBatchs[ nExtractDateIndex ].ExtractDateBasedBatch;

							if(
								ddrExtractDate != null
								)
							{
								// process the extract date 
                                invocationResultTemp +=
                                    ProcessExtractDate(ddrExtractDate);

								// We are here because we have sucessfully processed the ExtractDate
								{
									// Bank accounts are saved only after every account for the
									// date has been processed and committed, and only while the
									// batch is not halting.
									if(
										invocationResultTemp.IsSuccess
										&& base.IsHalting == false
										)
									{
										invocationResultTemp +=
											this._processBase.SaveBankAccountsToDirectDebit(
                                            ddrExtractDate.ExtractDate,
											this.DDContext.CommitNumber
											);
									}
								}
							}
							else
							{
								invocationResultTemp +=
									new Result(
									this,
									1364999,
									ResultSeverity.Error,
									"ProcessBillsToDirectDebit(): NULL ExtractDate."
									);
							}
							// If the date itself is null, this block dereferences ddrExtractDate
							// while building the log text.
							if( invocationResultTemp.HasFailed )
							{
								ProcessLog.Publish(
									"DirectDebitTask.Invoke()",
									string.Concat(
									" DD finished processing Extract Date: ",
									ddrExtractDate.ExtractDate.ToString(),
									" as Exception. ",
									Converter.ResultToString(
									invocationResultTemp
									)
									)
									);

								// log the exception
								this.DDContext.LogException(
									invocationResultTemp,
									this,
									this._processBase.FailedAccount
									);

								// The first failing date becomes the task result, and the dates
								// after it are not processed.
								invocationResult = invocationResultTemp;

								// It has failed......
								// We cannot continue processing next dateEDBankAccounts......
								break;
							}
							else
							{
								// There is a reason we are asking this question
								// as the data holds on to what is passed. This is true for both the
								// context and the base data passed.
								// So if the flag is set to true once that means,
								// we cannot set it to false...
								if( isAnyAccountFailed == false )
								{
									// Any account or bill exception on a date that otherwise
									// succeeded turns the final result into a warning. For
									// example, one bill with an exception among 500 clean ones
									// still gives a warning.
									isAnyAccountFailed = ( from x in ddrExtractDate.EDBankAccounts
																				 where x.BAException != DDRExceptionType.None
																				 || x.Bills.Any( y => y.Exception != DDRExceptionType.None ) == true
																				 select x ).Any();													   
								}
							}
						}
						catch( Exception ex )
						{
							// Exceptions are appended to the running result instead of replacing
							// it, and they also end the date loop.
							invocationResult += new Result(
													this,
													1364998,
													ResultSeverity.Error,
													ex);

							this.DDContext.LogException(
								invocationResultTemp,
								this
								);
							// It has failed......
							// We cannot continue processing next dateEDBankAccounts......
							break;
						}
					} // For all the days during (1...n) which we are asked to Processed the data.

                    // We should be done with the process be default we do not set the flag Invocation result..But.....
					if(
						invocationResult.IsSuccess
						)
					{
						// We are here means everything went right.
						// Now there is chance that one or more SQNC# could have failed.
						if( isAnyAccountFailed == true )
						{
							// This replaces Success with a warning-severity result whose code is
							// 0, so callers can tell a partial failure from a clean run.
							invocationResult = new Result(
								0,
								ResultSeverity.Warning,
								"At least one Account has encountered an error during processing.");
						}
					}
				}
				else
				{
					invocationResult += new Result(
							   this,
							   1364999,
							   ResultSeverity.Error,
							   "ProcessBillsToDirectDebit(): NULL process data."
							   );
					this.DDContext.LogException(
							invocationResult,
							this
							);
				}
			}

			// When the result is not set....
			// Or The result is success but the isAnyFailed is set to true 
			// We have to do something more....Eg: Should we mark the DD Run Failed.
			// Some kind of visual identifiers becomes neccessary.....
			base.LastInvocationResult += invocationResult;
		}
		#endregion

		#region Private Methods ...
		// The saving of the process info need to go into a big transaction.
		private Result ProcessExtractDate(
			DDRExtractDate ddrExtractDate
			)
		{
			// Groups each account's bills into runs of the same bill type and processes every run.
			// Then the account and finally the whole date are processed, with the date step inside
			// one transaction.
			Result invocationResult = Result.Success;
			DateTime dtExtractDate = NullDefault.DateTimeDefault;

			ProcessLog.Publish(
				"DirectDebitTask.ProcessExtractDate()",
				string.Concat(
				" DD started processing Extract Date: ",
				ddrExtractDate.ExtractDate.ToString()
				)
				);

			dtExtractDate = ddrExtractDate.ExtractDate;

			try
			{
					#region Processing all the permissible accounts for this date.
				// The loop condition stops as soon as any account or bill step fails, so one
				// failure skips the rest of the date.
				for(
					int index = 0, count = ddrExtractDate.EDBankAccounts.Count;
					// do not process the next bill if the last invocation was not a success.
					invocationResult.IsSuccess
					&& ( index < count );
					index++
					)
				{
					if( base.IsHalting )
					{
						break;
					}

					DDRBankAccount ddrBankAccount =
						ddrExtractDate.EDBankAccounts[ index ];

					if( ddrBankAccount != null)
					{
						#region Process the bills of each account.
						// Holds the consecutive bills of one bill type. ProcessBillType flushes it
						// each time the type changes.
						ArrayList alDDBills = new ArrayList();
						int nLastBillTypeKey = NullDefault.IntDefault;

						for(
							int ndxB = 0, countB = ddrBankAccount.Bills.Count;
							invocationResult.IsSuccess
							&& (ndxB < countB);
							ndxB++
							)
						{
							if( base.IsHalting )
							{
								break;
							}

							Result tempInvocationResult = Result.Success;

							tempInvocationResult =
								ProcessBillType(
								ddrBankAccount,
								ndxB,
								dtExtractDate,
								ref alDDBills,
								ref nLastBillTypeKey
								);

							invocationResult += tempInvocationResult;
						} // end of for ( Count )

						if( invocationResult.IsSuccess )
						{
							// The last run of bills is never flushed inside the bill loop, so it
							// is processed here. For example, with bill types A, A, B, the two A
							// bills are processed in the loop and the B bill is processed here.
							if(
								alDDBills.Count > 0
								&& base.IsHalting == false
								)
							{
								invocationResult +=
									this._processBase.ProcessDDBillType(
									dtExtractDate,
									nLastBillTypeKey,
									ref alDDBills,
									ref ddrBankAccount
									);

								if(
									invocationResult.IsSuccess
									&& base.IsHalting == false
									)
								{
									// The account is processed only after all of its bill-type
									// runs have succeeded.
									alDDBills.Clear();

									// We do the bill processing because the avaiable amount
									// can vary and hence when we exceeds the avaiable amount we have
									// to consider the flag to control the process
									invocationResult +=
										this._processBase.ProcessDDBankAccount(ref ddrBankAccount);
								}
							}
						}
						else
						{
							// The account has exception.....
							ddrBankAccount.BAException = DDRExceptionType.System;
						}
						#endregion
					} // end of if ( NULL BankAccount ) 
					else
					{
						invocationResult +=
							new Result(
							this,
							1364999,
							ResultSeverity.Error,
							"ProcessBillsToDirectDebit(): NULL BankAccount."
							);
					}
				} // end of for ( Count )
					#endregion

				if( invocationResult.IsSuccess )
				{
					#region Started to Process Extact Date Information

					// The date-level step runs inside a transaction named "Initialize". It is
					// committed only on success and rolled back on failure or exception.
					invocationResult +=
						base.Context.User.BeginTransaction(
						"Initialize"
						);

					try
					{
						if( base.IsHalting == false )
						{
							invocationResult +=
								this._processBase.ProcessDDExtractDate(
								ref ddrExtractDate
								);
						}

						if( invocationResult.IsSuccess )
						{
							invocationResult +=
								base.Context.User.CommitTransaction(
								"Initialize"
							);
						}
						else
						{
							invocationResult +=
								base.Context.User.RollBackTransaction(
								"Initialize"
							);
						}
					}
					catch( Exception exceptionTransaction )
					{
						invocationResult += new Result(
								this,
								1,
								ResultSeverity.Error,
								exceptionTransaction);
						invocationResult +=
							base.Context.User.RollBackTransaction(
							"Initialize"
							);
					}
					#endregion
				}
				else
				{
					// A failed account loop marks the whole extract date with a system exception
					// and skips the transaction.
					ddrExtractDate.EDException = DDRExceptionType.System;
				}
			}
			catch( Exception exception )
			{
				invocationResult +=
					new Result(
					this,
					1,
					ResultSeverity.Error,
					exception
					);
			}

			return invocationResult;
		}

		/// <summary>
		/// Adds one bill to the current run. When the bill type differs from the previous one, the
		/// run built so far is processed first. Bills must arrive grouped by type for the runs to
		/// stay whole.
		/// </summary>
		private Result ProcessBillType(
			DDRBankAccount ddrBankAccount,
			int ndxB,
			DateTime dtExtractDate,
			ref ArrayList alDDBills,
			ref int nLastBillTypeKey
			)
		{
			Result invocationResult = Result.Success;

			int nBillTypeKey = NullDefault.IntDefault;
			DDRBill ddrBill = ddrBankAccount.Bills[ ndxB ];

			if( ddrBill != null )
			{
				nBillTypeKey = ddrBill.BillTypeKey;

				// have we found the new Bill Type in the sequence ?
				if(
					nBillTypeKey != nLastBillTypeKey
					&& nLastBillTypeKey != NullDefault.IntDefault
					&& !base.IsHalting)
				{
					// this is the place to be.when we detect a new bill type.
					// this is not the first bill....But this is the new bill type
					// hence we have already encountered a different bill type in the sequence.
					// we found other bills of different bill type.

					invocationResult +=
						this._processBase.ProcessDDBillType(
						dtExtractDate,
						nLastBillTypeKey,
						ref alDDBills,
						ref ddrBankAccount
						);

					if( invocationResult.IsSuccess )
					{
						// The list is cleared only on success. After a failure the old bills stay
						// in the list, but the caller's loop stops anyway.
						alDDBills.Clear();
					}
				}

				alDDBills.Add( ddrBill );

				// The last key is updated even when the flush has failed.
				nLastBillTypeKey = nBillTypeKey;
			}
			else
			{
				invocationResult +=
					new Result(
					this,
					1364999,
					ResultSeverity.Error,
					"ProcessBillsToDirectDebit(): NULL Bill."
					);
			}

			return invocationResult;
		}

		/// <summary>
		/// Relays the process base's batch-completed event as a progress change for this task.
		/// </summary>
		void BatchCompleted( object sender, EventArgs e )
		{
			InternalOnProgressChanged(
						sender,
						new BatchTaskProgressEventArgs(
						( IBatchTask ) this
						)
					);
		}
		#endregion

		#region Private Members ...
		private List<ExtractDateBatch> _ddExtractDateBatch;
		private DDRProcessBase _processBase;
		#endregion
	}
}
