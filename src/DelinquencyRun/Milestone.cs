namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{
    using System;
    using System.Text;

    using Welririx.Billing.BillingCommon;
    using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;

    using Welririx.Core;
    using Welririx.Core.Data;
    using Welririx.Core.AccessControl;
    using Welririx.Core.Business;

    /// <summary>
    /// Delinquency Milestone represents the milestone that an account delinquency
    /// is currently in. It contains logic to establish if an account delinquency is 
    /// ready to move to a new milestone.
    /// </summary>
    public class Milestone
    {
        #region Private Fields
        #region private DelinquencyActionManager _actionsManager
        private DelinquencyActionManager _actionsManager;
        #endregion
        #endregion

        /// <summary>
        /// Gets the actions manager.
        /// </summary>
        /// <value>
        /// The actions manager.
        /// </value>
        public DelinquencyActionManager ActionsManager
        {
            get
            {
                if (_actionsManager == null)
                {
                    _actionsManager = new DelinquencyActionManager();
                    _actionsManager.LoadActionList(this);
                }

                return _actionsManager;
            }
        }

        /// <summary>
        /// Gets the milestone proxy.
        /// </summary>
        /// <value>
        /// The milestone proxy.
        /// </value>
        public IDelinquencyMilestone MilestoneProxy { get; private set; }

        /// <summary>
        /// Gets the milestone manager.
        /// </summary>
        /// <value>
        /// The milestone manager.
        /// </value>
        public MilestoneManager MilestoneManager { get; private set; }

        public Milestone(IDelinquencyMilestone milestone, MilestoneManager milestoneManager)
        {
            this.MilestoneProxy = milestone;
            this.MilestoneManager = milestoneManager;
        }

        /// <summary>
        /// Qualifies for advance by duration.
        /// </summary>
        /// <param name="accountDelinquency">The account delinquency.</param>
        /// <param name="processStartTime">The process start time.</param>
        /// <returns>True if the account delinquency qualifies for advance by duration</returns>
        public bool QualifyForAdvanceByDuration(AccountDelinquency accountDelinquency, DateTime processStartTime)
        {
            int nAccountBaseDaysToStayInMilestone = GetConfiguredMilestoneDuration(accountDelinquency);
            // A configured duration of zero or less, extension days included, qualifies at once
            // without any date check.
            return (nAccountBaseDaysToStayInMilestone <= 0) || IsOverMilestoneDuration(accountDelinquency, processStartTime, nAccountBaseDaysToStayInMilestone);
        }
        /// <summary>
        /// Qualifies for auto decrement.
        /// </summary>
        /// <param name="accountDelinquency">The account delinquency.</param>
        /// <returns>True if the account delinquency qualifies for auto decrement</returns>
        public bool QualifyForAutoDecrement(AccountDelinquency accountDelinquency)
        {
            // The operators group as Formula OR (key > 1 AND balance below amount), so a formula
            // specifier qualifies regardless of balance and the formula itself is only evaluated
            // later when the target milestone is fetched.
            return MilestoneProxy.AutoDecrementMSSpecifier == FormulaOrValue.Formula || 
                MilestoneProxy.AutoDecrementMilestone.MilestoneKey > 1 && accountDelinquency.ComparisonBalance < MilestoneProxy.AutoDecrementBelowAmount;
        }
        /// <summary>
        /// Qualifies for resolve by full payement.
        /// </summary>
        /// <param name="accountDelinquency">The account delinquency.</param>
        /// <returns>True if the account delinquency qualifies for resolve by full payment</returns>
        public bool QualifyForResolveByFullPayement(AccountDelinquency accountDelinquency)
        {
            // A zero or negative comparison balance counts as fully paid, so an overpaid account
            // resolves here too.
            return accountDelinquency.ComparisonBalance <= 0;
        }
        /// <summary>
        /// Qualifies for resolve by formula.
        /// </summary>
        /// <param name="accountDelinquency">The account delinquency.</param>
        /// <returns>True if the account delinquency qualifies for resolve by formula</returns>
        public bool QualifyForResolveByFormula(AccountDelinquency accountDelinquency)
        {
            Result result = Result.Success;
            bool resolutionByFormula = NullDefault.BoolDefault;
            // Keys of 1 or less are treated as "no formula configured"; in that case the method
            // returns the bool default without invoking anything.
            if (this.MilestoneProxy.ResolveSpecifier == FormulaOrValue.Formula && this.MilestoneProxy.ResolveFormula.HandlerKey > 1)
            {
                if (accountDelinquency.AccountDelinquencyProxy != null)
                {
                    // Aging block balances are refreshed before the formula runs so it sees
                    // current figures; the formula is skipped if this refresh fails, and the
                    // failure surfaces at the Assert below.
                    result += accountDelinquency.AccountDelinquencyProxy.SetAgingBlocksBalances();
                    if (result.IsSuccess)
                    {
                        result += ServerApplication.InvokeSpecificEvent<bool>(this.MilestoneProxy.ResolveFormula, out resolutionByFormula, accountDelinquency.Account.AccountProxy, accountDelinquency.AccountDelinquencyProxy);
                    }
                }
                else
                {
                    // Without a delinquency record the formula still runs, but receives null as
                    // its second argument.
                    result += ServerApplication.InvokeSpecificEvent<bool>(this.MilestoneProxy.ResolveFormula, out resolutionByFormula, accountDelinquency.Account.AccountProxy, null);
                }
            }

            // Assert is reached on every path, so any failure from the refresh or the formula is
            // raised here rather than returned as a false result.
            result.Assert();

            return resolutionByFormula;
        }
        /// <summary>
        /// Qualifies for resolve by below amount.
        /// </summary>
        /// <param name="accountDelinquency">The account delinquency.</param>
        /// <returns>True if the account delinquency qualifies for resolve by below amount</returns>
        public bool QualifyForResolveByBelowAmount(AccountDelinquency accountDelinquency)
        {
            // Strictly less than: a balance equal to the configured amount does not resolve.
            return accountDelinquency.ComparisonBalance < MilestoneProxy.ResolveBelowAmount;
        }
        /// <summary>
        /// Gets the resolution code.
        /// </summary>
        /// <param name="accountDelinquency">The account delinquency.</param>
        /// <returns>The custom resolution code</returns>
        public string GetResolutionCode(AccountDelinquency accountDelinquency)
        {
            Result result = Result.Success;
            string resolutionCode = string.Empty;

            // With a formula specifier but no formula key above 1, the code stays empty and no
            // fallback value is used.
            if (this.MilestoneProxy.ResolutionCodeSpecifier == FormulaOrValue.Formula &&
                this.MilestoneProxy.ResolutionCodeFormula.HandlerKey > 1)
            {
                if (accountDelinquency.AccountDelinquencyProxy != null)
                {
                    // Unlike the resolve check, the formula here runs even when the balance
                    // refresh fails; both failures are gathered and raised together at the Assert.
                    result += accountDelinquency.AccountDelinquencyProxy.SetAgingBlocksBalances();
                    result += ServerApplication.InvokeSpecificEvent<string>(this.MilestoneProxy.ResolutionCodeFormula, out resolutionCode, accountDelinquency.Account.AccountProxy, accountDelinquency.AccountDelinquencyProxy);
                }
                else
                {
                    // This overload passes only the account, not a null placeholder, so the
                    // formula must accept both argument shapes.
                    result += ServerApplication.InvokeSpecificEvent<string>(this.MilestoneProxy.ResolutionCodeFormula, out resolutionCode, accountDelinquency.Account.AccountProxy);
                }
            }
            else if (this.MilestoneProxy.ResolutionCodeSpecifier == FormulaOrValue.Value)
            {
                // Liens take precedence: an account flagged as both liens and collections gets the
                // lien resolution code.
                if (accountDelinquency.IsCollections || accountDelinquency.IsLiens)
                {
                    resolutionCode = accountDelinquency.IsLiens ? 
                        this.MilestoneProxy.LienResolutionCode.Code : 
                        this.MilestoneProxy.CollectionsResolutionCode.Code;
                }
                else
                {
                    resolutionCode = this.MilestoneProxy.ResolutionCode.Code;
                }
            }

            result.Assert();

            return resolutionCode;
        }

        /// <summary>
        /// Gets the next milestone to advance the account delinquency to.
        /// </summary>
        /// <param name="accountDelinquency">The account delinquency.</param>
        /// <returns>The next milestone to advance to</returns>
        public Milestone GetNextMilestone(AccountDelinquency accountDelinquency)
        {
            Result result = Result.Success;
            Milestone nextMilestone = null;

            // The formula yields a milestone code, which is looked up within this milestone's
            // scheme; the value form holds a key looked up directly.
            if (this.MilestoneProxy.NextMilestoneSpecifier == FormulaOrValue.Formula)
            {
                string nextMsCode = string.Empty;
                if (accountDelinquency.AccountDelinquencyProxy != null)
                {
                    result += accountDelinquency.AccountDelinquencyProxy.SetAgingBlocksBalances();
                    result += ServerApplication.InvokeSpecificEvent<string>(this.MilestoneProxy.NextMilestoneFormula, out nextMsCode, accountDelinquency.Account.AccountProxy, accountDelinquency.AccountDelinquencyProxy);
                }
                else
                {
                    result += ServerApplication.InvokeSpecificEvent<string>(this.MilestoneProxy.NextMilestoneFormula, out nextMsCode, accountDelinquency.Account.AccountProxy);
                }
                // A null, empty or whitespace code from the formula means there is no next
                // milestone, and null is returned.
                if (nextMsCode != null && nextMsCode.Trim() != string.Empty)
                {
                    nextMilestone = this.MilestoneManager.GetMilestone(nextMsCode, this.MilestoneProxy.Scheme);
                }
            }
            else if (this.MilestoneProxy.NextMilestoneSpecifier == FormulaOrValue.Value && this.MilestoneProxy.NextMilestone.MilestoneKey > 1)
            {
                nextMilestone = this.MilestoneManager.GetMilestone(this.MilestoneProxy.NextMilestone.MilestoneKey);
            }

            result.Assert();

            return nextMilestone;
        }

        /// <summary>
        /// Gets the decrement milestone.
        /// </summary>
        /// <param name="accountDelinquency">The account delinquency.</param>
        /// <returns>The next milestone to move the account delinquency to</returns>
        public Milestone GetDecrementMilestone(AccountDelinquency accountDelinquency)
        {
            Result result = Result.Success;
            Milestone decrementMilestone = null;

            // Same shape as GetNextMilestone, except the formula is skipped when the balance
            // refresh fails.
            if (this.MilestoneProxy.DecrementMilestoneSpecifier == FormulaOrValue.Formula)
            {
                string decrementMSCode = string.Empty;
                if (accountDelinquency.AccountDelinquencyProxy != null)
                {
                    result += accountDelinquency.AccountDelinquencyProxy.SetAgingBlocksBalances();
                    if (result.IsSuccess)
                    {
                        result += ServerApplication.InvokeSpecificEvent<string>(this.MilestoneProxy.DecrementMilestoneFormula, out decrementMSCode, accountDelinquency.Account.AccountProxy, accountDelinquency.AccountDelinquencyProxy);
                    }
                }
                else
                {
                    result += ServerApplication.InvokeSpecificEvent<string>(this.MilestoneProxy.DecrementMilestoneFormula, out decrementMSCode, accountDelinquency.Account.AccountProxy);
                }
                if (decrementMSCode != null && decrementMSCode.Trim() != string.Empty)
                {
                    decrementMilestone = this.MilestoneManager.GetMilestone(decrementMSCode, this.MilestoneProxy.Scheme);
                }
            }
            else if (this.MilestoneProxy.DecrementMilestoneSpecifier == FormulaOrValue.Value && MilestoneProxy.DecrementMilestone.MilestoneKey > 1)
            {
                decrementMilestone = this.MilestoneManager.GetMilestone(this.MilestoneProxy.DecrementMilestone.MilestoneKey);
            }

            result.Assert();

            return decrementMilestone;
        }

        /// <summary>
        /// Gets the auto decrement milestone.
        /// </summary>
        /// <param name="accountDelinquency">The account delinquency.</param>
        /// <returns>The next milestone to automatically decrement to</returns>
        public Milestone GetAutoDecrementMilestone(AccountDelinquency accountDelinquency)
        {
            Result result = Result.Success;
            Milestone autoDecrementMilestone = null;

            // Same shape as GetDecrementMilestone, using the auto-decrement specifier, formula and
            // key.
            if (this.MilestoneProxy.AutoDecrementMSSpecifier == FormulaOrValue.Formula)
            {
                string autoDecrementMSCode = string.Empty;
                if (accountDelinquency.AccountDelinquencyProxy != null)
                {
                    result += accountDelinquency.AccountDelinquencyProxy.SetAgingBlocksBalances();
                    if (result.IsSuccess)
                    {
                        result += ServerApplication.InvokeSpecificEvent<string>(this.MilestoneProxy.AutoDecrementMSFormula, out autoDecrementMSCode, accountDelinquency.Account.AccountProxy, accountDelinquency.AccountDelinquencyProxy);
                    }
                }
                else
                {
                    result += ServerApplication.InvokeSpecificEvent<string>(this.MilestoneProxy.AutoDecrementMSFormula, out autoDecrementMSCode, accountDelinquency.Account.AccountProxy);
                }
                if (autoDecrementMSCode != null && autoDecrementMSCode.Trim() != string.Empty)
                {
                    autoDecrementMilestone = this.MilestoneManager.GetMilestone(autoDecrementMSCode, this.MilestoneProxy.Scheme);
                }
            }
            else if (this.MilestoneProxy.AutoDecrementMSSpecifier == FormulaOrValue.Value && this.MilestoneProxy.AutoDecrementMilestone.MilestoneKey > 1)
            {
                autoDecrementMilestone = this.MilestoneManager.GetMilestone(this.MilestoneProxy.AutoDecrementMilestone.MilestoneKey);
            }

            result.Assert();

            return autoDecrementMilestone;
        }

        /// <summary>
        /// Gets the payment reversal milestone.
        /// </summary>
        /// <param name="accountDelinquency">The account delinquency.</param>
        /// <param name="reversalReson">The reversal reson.</param>
        /// <returns>The milestone to move the account delinquency to when the 
        /// payment related to it has been reversed</returns>
        public Milestone GetPaymentReversalMilestone(AccountDelinquency accountDelinquency, string reversalReson)
        {
            Result result = Result.Success;
            // This component is passed to the formula as the account's current milestone; it is
            // loaded only when a delinquency record exists, so on the other branch the formula
            // receives it unloaded.
            IDelinquencyMilestone accountMilestone = ServerApplication.NewComponent<IDelinquencyMilestone>();
            Milestone paymentReversalMilestone = null;

            if (this.MilestoneProxy.ReversePayMilestoneSpecifier == FormulaOrValue.Formula)
            {
                string reversePayCode = string.Empty;
                if (accountDelinquency.AccountDelinquencyProxy != null)
                {
                    // Loads the milestone the account is currently in, which may differ from this
                    // instance's milestone.
                    accountMilestone.MilestoneKey = accountDelinquency.MilestoneKey;
                    result += accountMilestone.LoadByKey();
                    result += accountDelinquency.AccountDelinquencyProxy.SetAgingBlocksBalances();
                    result += ServerApplication.InvokeSpecificEvent<string>(this.MilestoneProxy.ReversePayMilestoneFormula, out reversePayCode, accountDelinquency.Account.AccountProxy, accountMilestone, accountDelinquency.DelinquencyHistory, reversalReson, accountDelinquency.IsLackOfFund);
                }
                else
                {
                    ServerApplication.NewComponent<IDelinquencyMilestone>();
                    // Without a delinquency record the formula comes from the history's milestone,
                    // not from this milestone's configuration; the history must therefore be
                    // non-null and castable to IDelinquencyHistory.
                    result += ServerApplication.InvokeSpecificEvent<string>(((IDelinquencyHistory)accountDelinquency.DelinquencyHistory).Milestone.ReversePayMilestoneFormula, out reversePayCode, accountDelinquency.Account.AccountProxy, accountMilestone, accountDelinquency.DelinquencyHistory, reversalReson, accountDelinquency.IsLackOfFund);
                }
                if (reversePayCode != null && reversePayCode.Trim() != string.Empty)
                {
                    paymentReversalMilestone = this.MilestoneManager.GetMilestone(reversePayCode, this.MilestoneProxy.Scheme);
                }
            }
            else if (this.MilestoneProxy.ReversePayMilestoneSpecifier == FormulaOrValue.Value && 
                this.MilestoneProxy.ReversePayMilestone.MilestoneKey > 1)
            {
                paymentReversalMilestone = this.MilestoneManager.GetMilestone(this.MilestoneProxy.ReversePayMilestone.MilestoneKey);
            }

            result.Assert();

            return paymentReversalMilestone;
        }

        /// <summary>
        /// Runs the exit actions.
        /// </summary>
        /// <param name="accountDelinquency">The account delinquency.</param>
        /// <param name="exitType">Type of the exit.</param>
        /// <param name="forcefulResolveBy">The forceful resolve by.</param>
        /// <returns>Result from all the actions run for the specified exit action type.</returns>
        public Result RunExitActions(AccountDelinquency accountDelinquency, PerformDMSActionType exitType, string forcefulResolveBy)
        {
            Result result = Result.Success;
            
            // Exit actions run before alerts are expired; a failed action does not stop alert
            // expiry, and both results are combined.
            result += this.ActionsManager.InvokeActionsByType(exitType, accountDelinquency);
            result += ExpireMilestoneAlerts(accountDelinquency, forcefulResolveBy);

            return result;
        }

        /// <summary>
        /// Runs the entry actions.
        /// </summary>
        /// <param name="accountDelinquency">The account delinquency.</param>
        /// <returns>Result of all the entry actions</returns>
        public Result RunEntryActions(AccountDelinquency accountDelinquency)
        {
            // Accessing ActionsManager loads the action list for this milestone on first use; it
            // is cached for the life of this instance.
            return ActionsManager.InvokeActionsByType(PerformDMSActionType.Entry, accountDelinquency);
        }
        #region private Result ExpireMilestoneAlerts(AccountDelinquency accountDelinquency, string forcefullResolvedBy)
        /// <summary>
        /// Expires the milestone alerts.
        /// </summary>
        /// <param name="accountDelinquency">The account delinquency.</param>
        /// <param name="forcefullResolvedBy">The forcefull resolved by.</param>
        /// <returns>Result of the operation</returns>
        private Result ExpireMilestoneAlerts(AccountDelinquency accountDelinquency, string forcefullResolvedBy)
        {
            Result result = Result.Success;
            DelinquencyContext.TimeLogger.StartLog("ExpireAlert");
            // Keys of 1 or less are treated as no stored delinquency, so no alerts are touched and
            // Success is returned.
            if (accountDelinquency.AccountDelinquencyKey > 1)
            {
                StringBuilder query = new StringBuilder();

                // SQL Server uses UPDATE with FROM/JOIN; other platforms use MERGE, since the
                // joined update syntax is not portable. Both match alerts by account, by this
                // milestone's key held in DELINQUENCYMSALERTKEY, and by alert definition.
                if (this.MilestoneProxy.UserInfo.GetProvider().PlatformVendor == PlatformVendor.SQLSERVER)
                {
                    query.Append(@"
UPDATE ACCOUNTALERT 
SET 
ACCOUNTALERT.RESOLUTION=DELINQUENCYMSALERT.INCREMENTRESOLUTION, 
ACCOUNTALERT.RESOLVEDBY=@RESOLVEDBY, 
ACCOUNTALERT.EXPDATE=@EXPDATE, 
ACCOUNTALERT.MODBY=@MODBY, 
ACCOUNTALERT.MODDTTM=@MODDTTM 
FROM BILLING.ACCOUNTALERT ACCOUNTALERT 
INNER JOIN BILLING.DELINQUENCYMSALERT DELINQUENCYMSALERT 
ON DELINQUENCYMSALERT.ALERTKEY = ACCOUNTALERT.ALERTDEFNKEY
AND DELINQUENCYMSALERT.MILESTONEKEY=ACCOUNTALERT.DELINQUENCYMSALERTKEY
WHERE 
ACCOUNTALERT.ACCOUNTKEY=@ACCOUNTKEY AND 
ACCOUNTALERT.DELINQUENCYMSALERTKEY = @DELINQUENCYMSALERTKEY ");
                }
                else
                {
                    query.Append(@"
MERGE INTO BILLING.ACCOUNTALERT ACCOUNTALERT  
USING (   
	SELECT ALERTKEY, INCREMENTRESOLUTION FROM BILLING.DELINQUENCYMSALERT 
WHERE MILESTONEKEY=@DELINQUENCYMSALERTKEY    
	) DELINQUENCYALERT
ON (ACCOUNTALERT.DELINQUENCYMSALERTKEY = @DELINQUENCYMSALERTKEY AND ACCOUNTALERT.ALERTDEFNKEY = DELINQUENCYALERT.ALERTKEY AND ACCOUNTALERT.ACCOUNTKEY=@ACCOUNTKEY )
WHEN MATCHED THEN UPDATE SET 
	ACCOUNTALERT.RESOLUTION=DELINQUENCYALERT.INCREMENTRESOLUTION,  
	ACCOUNTALERT.RESOLVEDBY=@RESOLVEDBY,  
	ACCOUNTALERT.EXPDATE=@EXPDATE,  
	ACCOUNTALERT.MODBY=@MODBY,  
	ACCOUNTALERT.MODDTTM=@MODDTTM");
                }

                DBParameterCollection queryParameters = new DBParameterCollection();
                // An explicit forceful resolver wins; otherwise the current employee is recorded
                // as the resolver.
                queryParameters.Add(new DBParameter("@RESOLVEDBY", string.IsNullOrWhiteSpace(forcefullResolvedBy) ? this.MilestoneProxy.UserInfo.Employee.EmployeeID : forcefullResolvedBy));
                queryParameters.Add(new DBParameter("@ACCOUNTKEY", accountDelinquency.Account.AccountKey, System.Data.DbType.Int32));
                queryParameters.Add(new DBParameter("@DELINQUENCYMSALERTKEY", this.MilestoneProxy.MilestoneKey, System.Data.DbType.Int32));
                // Expiry and modification times both come from the local clock, read in two
                // separate calls.
                queryParameters.Add(new DBParameter("@EXPDATE", DateTime.Now, System.Data.DbType.DateTime));
                queryParameters.Add(new DBParameter("@MODBY", this.MilestoneProxy.UserInfo.Employee.EmployeeID));
                queryParameters.Add(new DBParameter("@MODDTTM", DateTime.Now, System.Data.DbType.DateTime));

                result += DatabaseOperations.ExecuteNonSelectQuery(query.ToString(), queryParameters, this.MilestoneProxy.UserInfo);
            }
            DelinquencyContext.TimeLogger.StopLog("ExpireAlert");
            return result;
        }
        #endregion

        #region public Result CalculateDueDate(out DateTime dtOutReturnDate)

        /// <summary>
        /// Calculates due date for a payment made at period of time to stay in this milestone.
        /// </summary>
        /// <param name="dtOutReturnDate"> out due date to return back to caller.</param>
        /// <returns> Result object with the status code of the operation</returns>
        public Result CalculateDueDate(out DateTime dtOutReturnDate)
        {
            Result result = Result.Success;
            DateTime dtDueDate = DateTime.Now;

            // Sized to two entries to receive the search results written by GetBusinessDays
            // further down.
            DateTime[] aDateArray = new DateTime[2];

            if (this.MilestoneProxy.DueAfterDayType == CalculateDaysType_CB.Business)
            {
                // A business-day offset of zero or less leaves the due date at now, so the next
                // block can still move it to a valid day.
                if (this.MilestoneProxy.DueAfter > 0)
                {
                    int nDay = this.MilestoneProxy.DueAfter;
                    DateTime[] dtDates = new DateTime[this.MilestoneProxy.DueAfter];
                    result += DateUtils.GetBusinessDays(ref dtDates, dtDueDate, 1, nDay, false, this.MilestoneProxy.UserInfo);
                    nDay--;
                    // The last of the DueAfter business days after today is the due date; e.g.
                    // DueAfter 3 takes dtDates[2].
                    dtDueDate = dtDates[nDay];
                }
            }
            else
            {
                // Calendar mode keeps the current time of day, and a negative DueAfter moves the
                // date into the past.
                dtDueDate = dtDueDate + new System.TimeSpan(this.MilestoneProxy.DueAfter, 0, 0, 0);
            }


            if (this.MilestoneProxy.DueDateEndOnValidDayType == CalculateDaysType_CBF.Calendar ||
                this.MilestoneProxy.DueDateEndOnValidDayType == CalculateDaysType_CBF.Business)
            {
                DateTime dtOrginalDate = NullDefault.DateTimeDefault;

                // Calendar validity searches with 2 iterations and business validity with 1; the
                // argument is passed straight to GetBusinessDays.
                int nMaxIterations = 1;
                if (this.MilestoneProxy.DueDateEndOnValidDayType == CalculateDaysType_CBF.Calendar)
                    nMaxIterations = 2;

				if (this.MilestoneProxy.DueDateSearchDirection == DirectionBackwardForward.Forward)
				{
					dtOrginalDate = dtDueDate;

					result += DateUtils.GetBusinessDays(ref aDateArray, dtOrginalDate, 0, nMaxIterations, true, this.MilestoneProxy.UserInfo);

					if (result.IsSuccess)
					{
						dtDueDate = aDateArray[0];
					}
				}
				else
				{
					dtOrginalDate = dtDueDate;

					// Backward search tries offsets 0 down to -19 and stops at the first result on
					// or before the original date; if none is found within 20 tries, the last
					// result from the loop stands.
					for (int nCounter = 0; nCounter > -20; nCounter--)
					{
						result += DateUtils.GetBusinessDays(ref aDateArray, dtOrginalDate, nCounter, nMaxIterations, true, this.MilestoneProxy.UserInfo);

						if (result.IsSuccess)
						{
							dtDueDate = aDateArray[0];
                            // Failed lookups accumulate in result, so a single failing offset
                            // makes the whole method report failure even if a later offset
                            // succeeds.
                            if (DateTime.Compare(dtDueDate, dtOrginalDate) <= 0)
							{
								break;
							}
						}

					}
				}
            }

            dtOutReturnDate = dtDueDate;
            return result;
        }
        #endregion
        #region private bool IsOverMilestoneDuration(AccountDelinquency accountDelinquency, DateTime processStartTime, int nAccountBaseDaysToStayInMilestone)
        /// <summary>
        /// Determines whether an account should leave the current milestone based on 
        /// configured date and formula
        /// </summary>
        /// <param name="accountDelinquency">The account delinquency.</param>
        /// <param name="processStartTime">The process start time.</param>
        /// <param name="nAccountBaseDaysToStayInMilestone">The account base days to stay in milestone.</param>
        /// <returns>True if current milestone duration has passed, false otherwise</returns>
        private bool IsOverMilestoneDuration(AccountDelinquency accountDelinquency, DateTime processStartTime, int nAccountBaseDaysToStayInMilestone)
        {
            DateTime nextdate;
            nextdate = GetNextMilestoneDate(accountDelinquency.MilestoneEntryDateTime, nAccountBaseDaysToStayInMilestone);
            // Compared by date only, so an account qualifies from the start of the day the
            // duration ends, at any time of that day.
            return DateTime.Compare(nextdate, processStartTime.Date) <= 0;
        }
        #endregion

        #region public DateTime GetNextMilestoneDate(DateTime milestoneEntryDate, AccountDelinquency accountDelinquency)
        /// <summary>
        /// Calculates the next milestone date.
        /// </summary>
        /// <param name="milestoneEntryDate">The milestone entry date.</param>
        /// <param name="accountDelinquency">Account Delinquency.</param>
        /// <returns>Next date when the delinquency milestone can be advanced for the given account</returns>
        public DateTime GetNextMilestoneDate(DateTime milestoneEntryDate, AccountDelinquency accountDelinquency)
        {
            return GetNextMilestoneDate(milestoneEntryDate, GetConfiguredMilestoneDuration(accountDelinquency));
        }

        #region public DateTime GetNextMilestoneDate(DateTime milestoneEntryDate, int daysToStayInMilestone)
        /// <summary>
        /// Gets the next milestone date.
        /// </summary>
        /// <param name="milestoneEntryDate">The milestone entry date.</param>
        /// <param name="daysToStayInMilestone">The days to stay in milestone.</param>
        /// <returns>Next date when the delinquency milestone can be advanced</returns>
        public DateTime GetNextMilestoneDate(DateTime milestoneEntryDate, int daysToStayInMilestone)
        {
            DateTime nextDate = milestoneEntryDate;
            if (daysToStayInMilestone > 0)
            {
                if (this.MilestoneProxy.DurationDayType == CalculateDaysType_CB.Business)
				{
					DateTime[] dtDates = new DateTime[daysToStayInMilestone];
                    // Business days are counted from the day after entry; e.g. 5 days takes the
                    // fifth business day after the entry date. A failure throws rather than
                    // returning a result.
                    DateUtils.GetBusinessDays(ref dtDates, milestoneEntryDate.Date, 1, daysToStayInMilestone, false, this.MilestoneProxy.UserInfo).Assert();
					nextDate = dtDates[daysToStayInMilestone - 1];
				}
                else if (this.MilestoneProxy.DurationDayType == CalculateDaysType_CB.Calendar)
                {
                    // Any DurationDayType other than Business or Calendar leaves the entry date
                    // unchanged.
                    nextDate = milestoneEntryDate.Date.AddDays(daysToStayInMilestone); 
                }
            }
            // The time part is always dropped, including when the entry date is returned
            // unchanged.
            return nextDate.Date;
        }
        #endregion

        #endregion
        #region private int GetConfiguredMilestoneDuration(AccountDelinquency accountDelinquency)
        /// <summary>
        /// Configured number of days to stay in milestone.
        /// </summary>
        /// <param name="accountDelinquency">Account Delinquency</param>
        /// <returns>The number of days to stay in current milestone</returns>
        private int GetConfiguredMilestoneDuration(AccountDelinquency accountDelinquency)
        {
            int nAccountBaseDaysToStayInMilestone = 0;

            if (this.MilestoneProxy.DurationSpecifier == FormulaOrValue.Formula)
            {
                decimal durationOutput;
                // A failed formula throws here, and the decimal output is truncated toward zero;
                // e.g. 4.9 gives 4 days.
                ServerApplication.InvokeSpecificEvent<decimal>(this.MilestoneProxy.DurationFormula, out durationOutput, accountDelinquency.Account.AccountProxy).Assert();
                nAccountBaseDaysToStayInMilestone = (int)durationOutput;
            }
            else if (this.MilestoneProxy.DurationSpecifier == FormulaOrValue.Value)
            {
                nAccountBaseDaysToStayInMilestone = this.MilestoneProxy.Duration;
            }

            // Extension days are added on top of both the formula and the value durations, and
            // also when no duration is specified.
            nAccountBaseDaysToStayInMilestone += accountDelinquency.ExtensionDays;

            return nAccountBaseDaysToStayInMilestone;
        }
        #endregion
    }
}
