/*
 * Moves one account delinquency record through milestone transitions for a batch run.
 * ProcessDelinquency installs the record, which also resolves its current milestone, then
 * dispatches on its RunType to entry, advance, decrement, resolve, re-entry or transfer routines.
 * Every transition is built from EnterMilestone (store the record, write a history row, update the
 * account, run entry actions) and ExitMilestone (run exit actions). Both share _accountDelinquency
 * and CurrentMilestone. Most steps are guarded by result.IsSuccess, so a failing step stops later
 * ones. Setup, group, scheme and milestone lists load on first use and are then reused for every
 * record this instance handles.
 */
using System;
using System.Runtime.CompilerServices;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Security;
using Welririx.Resources;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{
	public class AccountDelinquencyManager
	{
		/// <summary>
		/// Caches stay null until their property is first read, then load once and are kept for the
		/// life of the manager.
		/// </summary>
		private SetupList _setups;

		private GroupList _groups;

		private SchemeList _schemes;

		private MilestoneManager _milestones;

		private AccountDelinquency _accountDelinquency;

		public SetupList Setups
		{
			get
			{
				if (_setups == null)
				{
					DelinquencyContext.TimeLogger.StartLog("Setups");
					_setups = new SetupList();
					// Load receives true only when the run's process type is Reversal.
					_setups.Load(RunCriteria.ProcessType == UserExceptionProcessType.Reversal);
					DelinquencyContext.TimeLogger.StopLog("Setups");
				}
				return _setups;
			}
		}

		public GroupList Groups
		{
			get
			{
				if (_groups == null)
				{
					// The timer label "Setups" is also used here and for schemes and milestones,
					// so all four load times are logged under one name.
					DelinquencyContext.TimeLogger.StartLog("Setups");
					_groups = new GroupList();
					_groups.Load();
					DelinquencyContext.TimeLogger.StopLog("Setups");
				}
				return _groups;
			}
		}

		public SchemeList Schemes
		{
			get
			{
				if (_schemes == null)
				{
					DelinquencyContext.TimeLogger.StartLog("Setups");
					_schemes = new SchemeList();
					_schemes.Load();
					DelinquencyContext.TimeLogger.StopLog("Setups");
				}
				return _schemes;
			}
		}

		public MilestoneManager Milestones
		{
			get
			{
				if (_milestones == null)
				{
					DelinquencyContext.TimeLogger.StartLog("Setups");
					_milestones = new MilestoneManager();
					_milestones.Load();
					DelinquencyContext.TimeLogger.StopLog("Setups");
				}
				return _milestones;
			}
		}

		public AccountDelinquency AccountDelinquency
		{
			get { return _accountDelinquency; }
			// Assigning a record attaches this run's criteria and resets CurrentMilestone to match
			// it; ProcessDelinquency and CheckAutoDecrementResolve both rely on this reset.
			private set
			{
				_accountDelinquency = value;
				_accountDelinquency.RunCriteria = RunCriteria;
				// Keys of 1 or less count as "no milestone" here and for the other record keys in
				// this class, leaving CurrentMilestone null.
				CurrentMilestone = _accountDelinquency.MilestoneKey > 1 ? Milestones.GetMilestone(_accountDelinquency.MilestoneKey) : null;
			}
		}

		public Milestone CurrentMilestone { get; private set; }

		public IDelinquencyRunCriteria RunCriteria { get; private set; }

		/// <summary>
		/// True for COLLECTIONS, LIENS and RECALCBYDEC runs; ResolveDelinquency uses it to record a
		/// full payment as AdvancedResolved rather than FullResolve.
		/// </summary>
		private bool IsAdvancedDelinquencyEntryEvent
		{
			get
			{
				DelinquencyRunType runType = AccountDelinquency.RunType;
				switch (runType)
				{
					case DelinquencyRunType.COLLECTIONS:
					case DelinquencyRunType.LIENS:
					case DelinquencyRunType.RECALCBYDEC:
					{
						return true;
					}
				}
				return false;
			}
		}

		public AccountDelinquencyManager(IDelinquencyRunCriteria delinquencyRunCriteria)
		{
			RunCriteria = delinquencyRunCriteria;
		}

		/// <summary>
		/// Adds each routine's Result to a running total; a ResultException thrown anywhere below
		/// is caught and merged rather than propagated. Run types not listed fall through to
		/// AdvanceOnly.
		/// </summary>
		public Result ProcessDelinquency(AccountDelinquency accountDelinquency)
		{
			Result result = Result.Success;
			try
			{
				// Must come first, since the setter sets CurrentMilestone, which every branch
				// reads.
				AccountDelinquency = accountDelinquency;
				switch (accountDelinquency.RunType)
				{
					case DelinquencyRunType.DELINQUENCY:
					{
						result += EnterDelinquency();
						break;
					}
					case DelinquencyRunType.COLLECTIONS:
					{
						result += EnterCollections();
						// Only when entry actually happened (EnterMilestone sets State to
						// Advanced) are all of the account's stored delinquencies re-evaluated.
						// This replaces AccountDelinquency, so afterwards the manager holds the
						// last record loaded.
						if (result.IsSuccess && AccountDelinquency.State == DelinquencyMSEntryReason.Advanced)
						{
							result += CheckAutoDecrementResolve(AccountDelinquency.Account);
						}
						break;
					}
					case DelinquencyRunType.LIENS:
					{
						result += EnterLiens();
						if (result.IsSuccess && AccountDelinquency.State == DelinquencyMSEntryReason.Advanced)
						{
							result += CheckAutoDecrementResolve(AccountDelinquency.Account);
						}
						break;
					}
					case DelinquencyRunType.INCREMENT:
					{
						result += Increment();
						break;
					}
					case DelinquencyRunType.PAYOFF:
					{
						result += Decrement();
						break;
					}
					case DelinquencyRunType.RECALCIMMEDRES:
					{
						result += Resolve();
						break;
					}
					case DelinquencyRunType.RECALCBYDEC:
					case DelinquencyRunType.RECALCAT:
					{
						result += AutoResolveAndDecrement();
						break;
					}
					case DelinquencyRunType.PAYMENTREVERSAL:
					{
						result += ReEntry();
						break;
					}
					case DelinquencyRunType.TRANSFER:
					{
						result += Transfer();
						break;
					}
					case DelinquencyRunType.ADVANCE:
					{
						result += Advance();
						break;
					}
					default:
					{
						result += AdvanceOnly();
						break;
					}
				}
			}
			catch (ResultException ex)
			{
				result += ex.Result;
			}
			return result;
		}

		/// <summary>
		/// Finds the entry milestone by bill-type setup, then the account's group, then its scheme.
		/// If no milestone is found, or the lookup fails, the account is only logged and the result
		/// is returned unchanged.
		/// </summary>
		protected Result EnterDelinquency()
		{
			Result result = Result.Success;
			Milestone entryMilestone;
			result += GetDelinquencyEntryMilestone(out entryMilestone);
			if (result.IsSuccess && entryMilestone != null)
			{
				result += EnterMilestone(entryMilestone, DelinquencyMSEntryReason.Advanced);
			}
			else
			{
				ProcessLog.Publish("AccountDelinquencyManager", string.Format("Could not locate entry milestone for account#{0} with BillTypeKey={1}", _accountDelinquency.Account.AccountKey, _accountDelinquency.BillTypeKey));
			}
			return result;
		}

		/// <summary>
		/// Group and scheme come from the run criteria rather than from the account. The
		/// collections row is inserted before the milestone is entered. When the balance is below
		/// the group minimum, no milestone is returned and nothing is written, yet the result stays
		/// successful.
		/// </summary>
		protected Result EnterCollections()
		{
			Result result = Result.Success;
			Milestone entryMilestone;
			result += GetCollectionsEntryMilestone(out entryMilestone);
			if (entryMilestone != null)
			{
				if (result.IsSuccess)
				{
					result += _accountDelinquency.InsertAccountCollection(entryMilestone);
				}
				if (result.IsSuccess)
				{
					result += EnterMilestone(entryMilestone, DelinquencyMSEntryReason.Advanced);
				}
			}
			return result;
		}

		/// <summary>
		/// Same flow as EnterCollections, but inserts lien rows instead of a collections row.
		/// </summary>
		protected Result EnterLiens()
		{
			Result result = Result.Success;
			Milestone entryMilestone;
			result += GetCollectionsEntryMilestone(out entryMilestone);
			if (entryMilestone != null)
			{
				if (result.IsSuccess)
				{
					result += _accountDelinquency.InsertAccountLiens();
				}
				if (result.IsSuccess)
				{
					result += EnterMilestone(entryMilestone, DelinquencyMSEntryReason.Advanced);
				}
			}
			return result;
		}

		/// <summary>
		/// Payment-reversal path; it needs an existing milestone, otherwise it returns an error.
		/// </summary>
		protected Result ReEntry()
		{
			Result result = Result.Success;
			if (CurrentMilestone == null)
			{
				return new Result(this, -1L, ResultSeverity.Error, string.Format("No previous collections or delinquency history found. Cannot re-enter delinquency/collections for AccountKey({0}) and BillType({1}).", _accountDelinquency.Account.AccountKey, _accountDelinquency.BillTypeKey));
			}
			// The target comes from the delinquency history's milestone and the run's reversal
			// reason code, not from CurrentMilestone; null means nothing is done.
			Milestone nextMilestone = GetPaymentReversalMilestone();
			if (nextMilestone != null)
			{
				// Reopens at most one linked item, in priority order: collections, then parcel
				// lien, then address lien.
				if (_accountDelinquency.CollectionsKey > 1)
				{
					result += _accountDelinquency.UpdateCollectionsForResolve(true);
				}
				else if (_accountDelinquency.ParcelLienKey > 1)
				{
					result += _accountDelinquency.UpdateParcelLiens(true);
				}
				else if (_accountDelinquency.AddressLienKey > 1)
				{
					result += _accountDelinquency.UpdateLiens(true);
				}
				if (result.IsSuccess && _accountDelinquency.AccountDelinquencyKey > 1)
				{
					// A stored record (key above 1) is exited first; without one, there is nothing
					// to exit and the entry below inserts a new record.
					result += ExitMilestone(DelinquencyMSEntryReason.ReEntryExit);
				}
				if (result.IsSuccess)
				{
					// A stored record re-enters as ReEntryExit; a fresh record is logged as a
					// normal Advanced entry.
					result += EnterMilestone(nextMilestone, _accountDelinquency.AccountDelinquencyKey > 1 ? DelinquencyMSEntryReason.ReEntryExit : DelinquencyMSEntryReason.Advanced);
				}
			}
			return result;
		}

		protected Result Resolve()
		{
			Result result = Result.Success;
			result += ResolveAccountOutOfDelinquency(DelinquencyMSEntryReason.AdvancedResolved);
			return result;
		}

		/// <summary>
		/// Tries to resolve or auto-decrement first; the duration-based advance runs only if
		/// neither changed State, so an account is never both resolved or decremented and advanced
		/// in one call.
		/// </summary>
		protected Result Advance()
		{
			Result result = Result.Success;
			result += ResolveAndDecrementDelinquency();
			if (result.IsSuccess && _accountDelinquency.State == DelinquencyMSEntryReason.None)
			{
				result += AdvanceOnly();
			}
			return result;
		}

		protected Result AdvanceOnly()
		{
			Result result = Result.Success;
			// Held accounts never advance here. Duration is measured against the run's
			// ProcessStartTime, and CurrentMilestone must be non-null.
			if (!_accountDelinquency.IsInHold && CurrentMilestone.QualifyForAdvanceByDuration(_accountDelinquency, RunCriteria.ProcessStartTime))
			{
				result += AdvanceDelinquency();
			}
			return result;
		}

		/// <summary>
		/// Advances to the next milestone without the hold or duration checks used by AdvanceOnly.
		/// </summary>
		protected Result Increment()
		{
			Result result = Result.Success;
			result += AdvanceDelinquency();
			return result;
		}

		protected Result Decrement()
		{
			Result result = Result.Success;
			result += DecrementDelinquency(CurrentMilestone.GetDecrementMilestone(_accountDelinquency));
			return result;
		}

		/// <summary>
		/// Moves the account into another scheme. The group comes from the criteria's GroupCode,
		/// and the scheme from SchemeCode or, when that is empty, is chosen for this account within
		/// the group. The old milestone is exited and the successor entered, both logged as
		/// TransferredOut.
		/// </summary>
		protected Result Transfer()
		{
			Result result = Result.Success;
			IDelinquencyScheme delinquencyScheme = null;
			IDelinquencyGroup delinquencyGroup = Groups.GetGroup(RunCriteria.GroupCode, Setups.GetSetup(AccountDelinquency.BillTypeKey));
			delinquencyScheme = (string.IsNullOrEmpty(RunCriteria.SchemeCode) ? Schemes.GetScheme(_accountDelinquency, delinquencyGroup) : Schemes.GetScheme(RunCriteria.SchemeCode, delinquencyGroup));
			if (delinquencyScheme == null)
			{
				result += new Result(this, -1L, ResultSeverity.Error, string.Format("GroupCode({0}) and SchemeCode({1}) were not able to be located in Transfer()", RunCriteria.GroupCode, RunCriteria.SchemeCode));
			}
			if (result.IsSuccess)
			{
				Milestone successorMilestone = Milestones.GetSuccessorMilestone(_accountDelinquency, delinquencyScheme);
				if (successorMilestone != null)
				{
					result += ExitMilestone(DelinquencyMSEntryReason.TransferredOut);
					if (result.IsSuccess)
					{
						result += EnterMilestone(successorMilestone, DelinquencyMSEntryReason.TransferredOut);
					}
				}
				else
				{
					result += new Result(this, -1L, ResultSeverity.Error, string.Format("Transfer: Could not locate a DelinquencyScheme for Account({0}) and BillType({1}) with SchemeCode({2})", _accountDelinquency.Account.AccountProxy.Number, _accountDelinquency.BillType.BillType, RunCriteria.SchemeCode));
				}
				// For a collections record, the stored collections row is reloaded and given the
				// agency of the scheme reached through the record's proxy milestone. Its credit
				// officer and manager IDs are reset to the default value.
				if (result.IsSuccess && _accountDelinquency.IsCollections)
				{
					ICollections collections = ServerApplication.NewComponent<ICollections>();
					collections.CollectionsKey = _accountDelinquency.CollectionsKey;
					result = ((IComponent)collections).LoadByKey();
					if (result.IsSuccess && !result.IsNoDataFound)
					{
						collections.CollectionsAgency.IdentityKey = _accountDelinquency.AccountDelinquencyProxy.Milestone.Scheme.CollectionsAgency.IdentityKey;
						collections.CollectionsCreditOfficer.EmployeeID = NullDefault.StringDefault;
						collections.SchemeCollectionsManager.EmployeeID = NullDefault.StringDefault;
						result += ((IComponent)collections).Update();
					}
				}
			}
			return result;
		}

		/// <summary>
		/// When the run has a payment posting date, the variant that also stamps that date on
		/// history is used; otherwise this is a plain resolve-and-decrement.
		/// </summary>
		protected Result AutoResolveAndDecrement()
		{
			Result result = Result.Success;
			if (RunCriteria.PaymentPostingDate != NullDefault.DateTimeDefault)
			{
				result += AutoResolveAndDecrementPaymentPosting();
			}
			else
			{
				result += ResolveAndDecrementDelinquency();
			}
			return result;
		}

		protected Result AutoResolveAndDecrementPaymentPosting()
		{
			Result result = Result.Success;
			int key = 1;
			// The last history key is read before any new history rows are written; only that key
			// is passed to UpdatePaymentPostingDate, and only if State changed.
			result += AccountDelinquency.GetLastDelinquencyHistoryKey(out key);
			if (result.IsSuccess)
			{
				result += ResolveAndDecrementDelinquency();
			}
			if (result.IsSuccess && AccountDelinquency.State != DelinquencyMSEntryReason.None)
			{
				result += AccountDelinquency.UpdatePaymentPostingDate(key);
			}
			return result;
		}

		/// <summary>
		/// No-op when GetNextMilestone returns null. The exit runs first, while CurrentMilestone
		/// still points at the old milestone, because EnterMilestone then replaces it.
		/// </summary>
		protected Result AdvanceDelinquency()
		{
			Result result = Result.Success;
			Milestone nextMilestone = null;
			nextMilestone = CurrentMilestone.GetNextMilestone(_accountDelinquency);
			if (nextMilestone != null)
			{
				result += ExitMilestone(DelinquencyMSEntryReason.ReEntryExit);
				if (result.IsSuccess)
				{
					result += EnterMilestone(nextMilestone, DelinquencyMSEntryReason.ReEntryExit);
				}
			}
			return result;
		}

		/// <summary>
		/// Resolution is checked first. If the account stays delinquent and qualifies, it steps
		/// down one milestone, then recurses while each step moves it. For example, from milestone
		/// C the account decrements to B (State Decrement, key changed), so it recurses; if B's
		/// full-payment check passes, it resolves and recursion stops.
		/// </summary>
		protected Result ResolveAndDecrementDelinquency()
		{
			Result result = Result.Success;
			// Saved so that, after decrementing, the code can tell whether CurrentMilestone
			// actually moved; an unchanged key or a null decrement target ends the recursion.
			Milestone milestone = CurrentMilestone;
			result += ResolveDelinquency();
			if (result.IsSuccess && _accountDelinquency.State != DelinquencyMSEntryReason.FullResolve && _accountDelinquency.State != DelinquencyMSEntryReason.AdvancedResolved && CurrentMilestone.QualifyForAutoDecrement(_accountDelinquency))
			{
				result += DecrementDelinquency(CurrentMilestone.GetAutoDecrementMilestone(_accountDelinquency));
				if (milestone.MilestoneProxy.MilestoneKey != CurrentMilestone.MilestoneProxy.MilestoneKey && _accountDelinquency.State == DelinquencyMSEntryReason.Decrement)
				{
					result += ResolveAndDecrementDelinquency();
				}
			}
			return result;
		}

		/// <summary>
		/// Unlike AdvanceDelinquency, this enters the lower milestone before exiting the old one.
		/// The old milestone is captured because EnterMilestone overwrites CurrentMilestone, and it
		/// is passed explicitly to the exit.
		/// </summary>
		protected Result DecrementDelinquency(Milestone decrementMilestone)
		{
			Result result = Result.Success;
			if (decrementMilestone != null)
			{
				Milestone existingMilestone = CurrentMilestone;
				result += EnterMilestone(decrementMilestone, DelinquencyMSEntryReason.Decrement);
				if (result.IsSuccess)
				{
					result += ExitMilestone(existingMilestone, DelinquencyMSEntryReason.Decrement);
				}
			}
			return result;
		}

		/// <summary>
		/// Full payment is tested first. Below-amount and formula resolutions are always
		/// AdvancedResolved. If nothing qualifies, State is left as it was.
		/// </summary>
		protected Result ResolveDelinquency()
		{
			Result result = Result.Success;
			if (CurrentMilestone.QualifyForResolveByFullPayement(_accountDelinquency))
			{
				if (IsAdvancedDelinquencyEntryEvent)
				{
					result += ResolveAccountOutOfDelinquency(DelinquencyMSEntryReason.AdvancedResolved);
				}
				else
				{
					result += ResolveAccountOutOfDelinquency(DelinquencyMSEntryReason.FullResolve);
				}
			}
			else if (CurrentMilestone.QualifyForResolveByBelowAmount(_accountDelinquency) || CurrentMilestone.QualifyForResolveByFormula(_accountDelinquency))
			{
				result += ResolveAccountOutOfDelinquency(DelinquencyMSEntryReason.AdvancedResolved);
			}
			return result;
		}

		/// <summary>
		/// Runs only if the milestone's due-date calculation succeeds. It then writes history, runs
		/// exit actions, resolves collections, address lien and parcel lien, deletes the record and
		/// refreshes the account flags, in that order.
		/// </summary>
		protected Result ResolveAccountOutOfDelinquency(DelinquencyMSEntryReason reason)
		{
			Result result = Result.Success;
			DateTime milestoneDueDate = NullDefault.DateTimeDefault;
			result += CurrentMilestone.CalculateDueDate(out milestoneDueDate);
			if (result.IsSuccess)
			{
				string resolutionCode = NullDefault.StringDefault;
				// A forced resolution code or resolver in the run criteria overrides the
				// milestone's own code and the current user's employee ID.
				resolutionCode = ((RunCriteria.ForcefullResolutionCode == NullDefault.StringDefault) ? CurrentMilestone.GetResolutionCode(_accountDelinquency) : RunCriteria.ForcefullResolutionCode);
				string resolvedBy = (RunCriteria.ForcefullResolvedBy.Trim().Equals(NullDefault.StringDefault) ? UserSecurityService.CurrentUser.Employee.EmployeeID : RunCriteria.ForcefullResolvedBy);
				if (result.IsSuccess)
				{
					result += _accountDelinquency.InsertDelinquencyHistory(this.CurrentMilestone, reason, resolutionCode, resolvedBy, DateTime.Now);
				}
				if (result.IsSuccess)
				{
					result += ExitMilestone(reason);
				}
				if (result.IsSuccess)
				{
					result += _accountDelinquency.ResolveCollections(resolutionCode, resolvedBy);
				}
				if (result.IsSuccess)
				{
					result += _accountDelinquency.ResolveAddressLien(resolutionCode, resolvedBy);
				}
				if (result.IsSuccess)
				{
					result += _accountDelinquency.ResolveParcelLien(resolutionCode, resolvedBy);
				}
				if (result.IsSuccess)
				{
					result += _accountDelinquency.DeleteAccountDelinquency();
				}
				if (result.IsSuccess)
				{
					result += _accountDelinquency.Account.UpdateAccountDelinquencyFlags();
				}
				// Set whether or not the steps above succeeded, so callers see the attempted
				// reason in State.
				_accountDelinquency.State = reason;
			}
			return result;
		}

		protected Result ExitMilestone(DelinquencyMSEntryReason reason)
		{
			return ExitMilestone(null, reason);
		}

		/// <summary>
		/// Falls back to CurrentMilestone when none is given, and does nothing if both are null.
		/// Reasons not mapped below, such as ReEntryExit, run the Advanced exit actions.
		/// </summary>
		protected Result ExitMilestone(Milestone exitMilestone, DelinquencyMSEntryReason reason)
		{
			Result result = Result.Success;
			PerformDMSActionType actionReason = PerformDMSActionType.Advanced;
			exitMilestone = exitMilestone ?? CurrentMilestone;
			if (exitMilestone != null)
			{
				switch (reason)
				{
					case DelinquencyMSEntryReason.Decrement:
					{
						actionReason = PerformDMSActionType.Decrement;
						break;
					}
					case DelinquencyMSEntryReason.AdvancedResolved:
					{
						actionReason = PerformDMSActionType.AdvancedResolved;
						break;
					}
					case DelinquencyMSEntryReason.FullResolve:
					{
						actionReason = PerformDMSActionType.FullResolve;
						break;
					}
					case DelinquencyMSEntryReason.TransferredOut:
					{
						actionReason = PerformDMSActionType.Advanced;
						break;
					}
				}
				result += exitMilestone.RunExitActions(_accountDelinquency, actionReason, RunCriteria.ForcefullResolvedBy);
			}
			return result;
		}

		/// <summary>
		/// A key of 1 or less means no stored record yet, so one is inserted; otherwise it is
		/// updated. The insert flag is also passed on to the account update.
		/// </summary>
		protected Result EnterMilestone(Milestone nextMilestone, DelinquencyMSEntryReason reason)
		{
			Result result = Result.Success;
			bool insertAcctDelinquency = _accountDelinquency.AccountDelinquencyKey <= 1;
			if (result.IsSuccess)
			{
				if (!insertAcctDelinquency)
				{
					result += _accountDelinquency.UpdateAccountDelinquency(nextMilestone);
				}
				else
				{
					result += _accountDelinquency.InsertAccountDelinquency(nextMilestone);
				}
			}
			if (result.IsSuccess)
			{
				// Entry history rows carry no resolution code, resolver or date.
				result += _accountDelinquency.InsertDelinquencyHistory(nextMilestone, reason, null, null, null);
			}
			if (result.IsSuccess)
			{
				result += _accountDelinquency.Account.UpdateAccountForMilestone(nextMilestone, _accountDelinquency.IsCollections, _accountDelinquency.IsLiens, insertAcctDelinquency);
			}
			if (result.IsSuccess)
			{
				// State and CurrentMilestone change only after the stores succeed and before the
				// entry actions run, so those actions see the new milestone.
				_accountDelinquency.State = reason;
				CurrentMilestone = nextMilestone;
				result += CurrentMilestone.RunEntryActions(_accountDelinquency);
			}
			return result;
		}

		/// <summary>
		/// Follows bill-type setup, then the account's group, then its scheme; any missing link
		/// leaves scheme null. Only a missing setup is logged, and the result stays Success.
		/// </summary>
		protected Result GetEntryScheme(out IDelinquencyScheme scheme)
		{
			Result result = Result.Success;
			scheme = null;
			IDelinquencySetup delinquencySetup = Setups.GetSetup(_accountDelinquency.BillTypeKey);
			if (delinquencySetup != null)
			{
				IDelinquencyGroup delinquencyGroup = Groups.GetGroup(_accountDelinquency, delinquencySetup);
				if (delinquencyGroup != null)
				{
					scheme = Schemes.GetScheme(_accountDelinquency, delinquencyGroup);
				}
			}
			else
			{
				ProcessLog.Publish("AccountDelinquencyManager", string.Format("GetEntryScheme: Could not locate a delinquency setup for Account({0}) and BillType({1})", _accountDelinquency.Account.AccountProxy.Number, _accountDelinquency.BillType.BillType));
			}
			return result;
		}

		protected Result GetDelinquencyEntryMilestone(out Milestone entryMilestone)
		{
			Result result = Result.Success;
			entryMilestone = null;
			IDelinquencyScheme scheme = null;
			result += GetEntryScheme(out scheme);
			if (result.IsSuccess && scheme != null)
			{
				entryMilestone = Milestones.GetSuccessorMilestone(_accountDelinquency, scheme);
			}
			return result;
		}

		protected Result GetCollectionsEntryMilestone(out Milestone entryMilestone)
		{
			Result result = Result.Success;
			entryMilestone = null;
			IDelinquencyGroup group = Groups.GetGroup(RunCriteria.GroupCode, Setups.GetSetup(_accountDelinquency.BillTypeKey));
			IDelinquencyScheme scheme = Schemes.GetScheme(RunCriteria.SchemeCode, group);
			// A missing scheme is an error, but a balance below the group minimum is not: it is
			// logged and leaves entryMilestone null. A balance equal to the minimum qualifies.
			if (scheme == null)
			{
				result += new Result(this, -1L, ResultSeverity.Error, string.Format("GroupCode({0}) and SchemeCode({1}) were not able to be located in GetCollectionsEntryMilestone()", RunCriteria.GroupCode, RunCriteria.SchemeCode));
				return result;
			}
			if (scheme.Group.MinimumEntryAmount <= _accountDelinquency.DelinquentBalance)
			{
				entryMilestone = Milestones.GetSuccessorMilestone(_accountDelinquency, scheme);
			}
			else
			{
				ProcessLog.Publish("AccountDelinquencyManager", string.Format("GetGroup: Account#{0} did not qualify to enter delinquency for group {1}.", _accountDelinquency.Account.AccountProxy.Number, group.Code));
			}
			return result;
		}

		protected Milestone GetPaymentReversalMilestone()
		{
			Milestone result = null;
			// Uses the milestone recorded in the delinquency history rather than the current one;
			// a key of 1 or less yields null.
			Milestone milestone = ((_accountDelinquency.DelinquencyHistory.Milestone.MilestoneKey > 1) ? Milestones.GetMilestone(_accountDelinquency.DelinquencyHistory.Milestone.MilestoneKey) : null);
			if (milestone != null)
			{
				result = milestone.GetPaymentReversalMilestone(_accountDelinquency, RunCriteria.PaymentReversalReasonCode);
			}
			return result;
		}

		/// <summary>
		/// Loads every stored delinquency for the account, installs each in turn (resetting
		/// CurrentMilestone) and auto-resolves or decrements it. It stops at the first failure, and
		/// does nothing if the component cannot be created.
		/// </summary>
		protected Result CheckAutoDecrementResolve(Account account)
		{
			Result result = Result.Success;
			IAccountDelinquencyCollection accountDelinquencys = ServerApplication.NewComponent<IAccountDelinquencyCollection>();
			if (accountDelinquencys != null)
			{
				accountDelinquencys.Account = account.AccountKey;
				result += accountDelinquencys.LoadAccountDelinquencies();
				if (result.IsSuccess)
				{
					foreach (IAccountDelinquency delinquency in accountDelinquencys)
					{
						AccountDelinquency = LoadDelinquency(account, delinquency);
						result += AutoResolveAndDecrement();
						if (result.HasFailed)
						{
							break;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Builds a working record from the stored component, carrying over the current record's
		/// RunType and computing the delinquent balance for that bill type as of now.
		/// </summary>
		protected AccountDelinquency LoadDelinquency(Account account, IAccountDelinquency acctDelinquency)
		{
			AccountBalance accountBalanceComp = new AccountBalance(account.AccountProxy.UserInfo, DateTime.Now);
			AccountDelinquency result = new AccountDelinquency(acctDelinquency.AccountDelinquencyKey, account)
			{
				AccountDelinquencyProxy = acctDelinquency,
				AddressLienKey = acctDelinquency.AddressLien.LienKey,
				CollectionsKey = acctDelinquency.Collections.CollectionsKey,
				ParcelLienKey = acctDelinquency.ParcelLien.LienKey,
				BillTypeKey = acctDelinquency.BillType.BillTypeKey,
				IsInHold = acctDelinquency.IsInHold,
				MilestoneEntryDateTime = acctDelinquency.MilestoneEntryDate,
				EntryDateTime = acctDelinquency.DelinquencyEntryDate,
				EntryAmount = acctDelinquency.DelinquencyEntryAmount,
				ExtensionDays = acctDelinquency.ExtensionDays,
				MilestoneKey = acctDelinquency.Milestone.MilestoneKey,
				MilestoneDueDate = acctDelinquency.MilestoneDueDate,
				Level = acctDelinquency.Level,
				RunType = AccountDelinquency.RunType,
				DelinquentBalance = accountBalanceComp.GetDelinquentBalance(account.AccountKey, acctDelinquency.BillType.BillTypeKey),
			};
			return result;
		}
	}
}
