/*
 * Applies rebates to the positive line items of bills produced by the current bill run, as one
 * task of the bill generation batch. Invoke checks for halting and aborted posting, then
 * ApplyRebates queries the eligible line items, groups them by bill, and for each bill loads the
 * account's eligible identities and runs ApplyRebate inside a retried transaction. ApplyRebate
 * finds, for each line item, the identity whose rebate group gives the largest capped amount
 * through CalculateRebate. It adds that amount to the identity's running total and writes a
 * negative account transaction plus a rebate transaction, using the SQL Server or the Oracle
 * insert pair. Running totals live in one RebateGroupIdentityList shared by all bills of the
 * batch, so earlier line items reduce what later ones can receive.
 */
using System.Data;
using System;
using System.Linq;
using System.Text;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BatchProcesses.BillGeneration.Rebates;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.ConfigurationNew.Derived.Billing;
using Welririx.Core.Data;
using Welririx.Resources;
namespace Welririx.Billing.BatchProcesses.BillGeneration.Tasks
{
    #region RebateBillTask Class

    /// <summary>
    /// This class provides the mechanism of applying rebates to eligible applicable accounts.
    /// </summary>
    /// <anchor id="RebateBillTask" />
    public class RebateBillTask : BillGenerationTask
    {
        #region Class Wide Constructors, Destructors
        ///<summary>Initializes a new instance of the <see cref="RebateBillTask"/> class.
        ///</summary>    
        public RebateBillTask() { }
        
        ///<summary>Initializes a new instance of the <see cref="RebateBillTask"/> class.
        ///</summary>
        ///<param name="context"></param>        
        ///<param name="accounts"></param>
        public RebateBillTask(BillGenerationContext context, AccountList accounts) : base(context, accounts) { }

        #endregion

        #region Class Wide Methods

        /// <summary>
        /// This method provides with the process of applying rebates for a given billrun UnitOfWork.        
        /// </summary>
        public override void Invoke()
        {
            // Results are combined with the + operator throughout, so a failure or warning from
            // any step stays in the combined result that is returned.
            var res = Result.Success;

            // A halting task does no work, but it still appends the unchanged success result to
            // LastInvocationResult below.
            if (!IsHalting)
            {
                try
                {
                    ProcessLog.Publish(ProcessLog.BillRunLog, this, "Loading rebate qualifying line items for batch of Accounts.");
                    // Rebates are skipped when the task holds no accounts or when the cloned bill
                    // run is flagged to abort posting; in both cases res stays a success.
                    if (Accounts != null && !Context.ClonedBillRun.IsAbortPosting)
                        res += ApplyRebates();
                }
                catch (Exception e)
                {
                    // Any exception escaping ApplyRebates becomes an error result with code
                    // 2519999 that carries the exception, and it is logged through the context
                    // before the warning check runs.
                    res = res + new Result(this, 2519999, ResultSeverity.Error, e);
                    Context.LogException(res, this);
                }

                //Set warning flag
                if (res.IsSuccess)
                    res = ProcessHelper.GetWarningResult();
            }  
            
            // After a success, res has been replaced by whatever ProcessHelper.GetWarningResult
            // returns, so a warning recorded during processing still reaches the task's
            // accumulated LastInvocationResult.
            LastInvocationResult += res;
        }

        /// <summary>
        /// This method applies the rebate on the eligible entitlements.
        /// </summary>
        /// <returns>Result</returns>
        /// <anchor id="ApplyRebates#001" />
        private Result ApplyRebates()
        {
            // eligibleBills starts as an empty DataSet and is filled by reference in
            // GetRebateEligibleBillsAndLineItems; if the query adds no table, the bill loop never
            // runs.
            var res = Result.Success;
            var eligibleBills = new DataSet();
            // These defaults apply when the Billing configuration or its Rebates section is
            // missing: the prorate method is on and the annual maximum is not enforced.
            var useProrateAnnualMaxMethod = true;
            var doNotExceedAnnualMax = false;

            //Get billing configuration
            var billingConfig = (BillingConfig)ServerApplication.ConfigContext.GetConfig("Billing");
            useProrateAnnualMaxMethod = (billingConfig != null && billingConfig.Rebates != null) ? billingConfig.Rebates.ProrateAnnnualMaxMethod : true;
            
            // The annual-maximum cap is optional only under the prorate method; without prorate it
            // is forced on, because CalculateRebate's maximum branch caps only by the remaining
            // annual amount that this flag makes it compute.
            if (useProrateAnnualMaxMethod)
                doNotExceedAnnualMax = (billingConfig != null && billingConfig.Rebates != null) ? billingConfig.Rebates.DoNotExceedAnnualMaxForProrateMethod : false;
            else
                doNotExceedAnnualMax = true;
            

            // Loads one row per eligible line item. Rows carry bill, account, billing period, line
            // item key, amount and rebate group, and are ordered by bill key and then line item
            // key.
            res = res + GetRebateEligibleBillsAndLineItems(ref eligibleBills);

            if (res.IsSuccess && eligibleBills.Tables.Count > 0)
            {
                ProcessLog.Publish(ProcessLog.BillRunLog, this, " Processing " + eligibleBills.Tables[0].Rows.Count + " Bills for Rebates.");                
                // ToTable with distinct set to true keeps one row per BILLKEY. For example, line
                // items from bills 10, 10 and 12 give two bills, 10 and 12, each processed once.
                var bills = eligibleBills.Tables[0].DefaultView.ToTable("BILLS", true, new string[] { "BILLKEY" });

                if (bills.Rows.Count > 0)
                {
                    // Created once for the whole batch, not per bill, so the running RebateAmount
                    // of each rebate-group-and-identity pair carries over from one bill to the
                    // next within this invocation.
                    var rebateGroupIdentityList = new RebateGroupIdentityList();

                    for (int rowCount = 0; rowCount < bills.Rows.Count; rowCount++)
                    {
                        // Halting stops before the next bill starts; bills already committed stay
                        // committed.
                        if (IsHalting) break;

                        // Selects all line items of the current bill from the full result set; the
                        // first of these rows supplies the account and billing period, which are
                        // the same on every row of one bill.
                        var billLineItems = eligibleBills.Tables[0].Select(" BILLKEY = " + Converter.CastToInt(bills.Rows[rowCount]["BILLKEY"]));
                        var accountKey = Converter.CastToInt(billLineItems[0]["ACCOUNTKEY"]);
                        var billingPeriodFrom = Convert.ToDateTime(billLineItems[0]["BillingPeriodFrom"]);
                        var billingPeriodTo = Convert.ToDateTime(billLineItems[0]["BillingPeriodTo"]);
                        // The identity list is bounded by the bill's billing period, so each bill
                        // loads its own set of eligible identities.
                        var eligibleIdentites = new IdentityList(billingPeriodFrom, billingPeriodTo);


                        // Once res has failed and was not reset after rollback, this check fails
                        // for every later bill, so the rest of the batch is skipped.
                        if (res.IsSuccess)
                        {
                            // Set only when the retried rebate work itself fails. It lets the
                            // finally block return to success after rollback and logging, while a
                            // load failure or an exception keeps the failure.
                            var resetAfterRollback = false;
                            try
                            {
                                // Loads the identities of this account that qualify for rebates
                                // within the bill's period, before any transaction is opened.
                                res = res + eligibleIdentites.LoadRebateEligibleIdentities(accountKey, Context.User);

                                //If this load somehow failed, it will leave the transaction hanging.
                                if (res.IsSuccess)
                                {
                                    // The lambda both begins the transaction and applies the
                                    // rebate, so each retry starts a fresh transaction. Commit or
                                    // rollback happens once, in the finally block below, after the
                                    // retries are over.
                                    res = res + Context.User.GetProvider().ExecuteWithRetry(() =>
                                    {
                                        var tempRes = Result.Success;
                                        //Transaction begins
                                        tempRes = tempRes + Context.User.BeginTransaction("Initialize");

                                        if (tempRes.IsSuccess)
                                            tempRes = tempRes + ApplyRebate(rowCount, bills, accountKey, billLineItems, eligibleIdentites, rebateGroupIdentityList, useProrateAnnualMaxMethod, doNotExceedAnnualMax);

                                        return tempRes;
                                    });

                                    // A bill that still fails after retries flags a system error
                                    // and, once the finally block has rolled it back and saved it,
                                    // is reset to success so later bills keep processing.
                                    if (res.HasFailed)
                                    {
                                        BillGenerationContext.HasSystemError = true;
                                        resetAfterRollback = true;
                                    }
                                }
                                else
                                {
                                    // Appends an explicit error, which includes the load result's
                                    // description, on top of the failed load result. This marks
                                    // the bill as failed without setting the system error flag.
                                    res = res + new Result(this, 2519999, ResultSeverity.Error, "Failed to load Rebates. " + res.Description);                                    
                                }
                            }
                            catch (Exception e)
                            {
                                // An exception here is recorded against the task type with the
                                // same error code, and the finally block then rolls back and logs
                                // it like any other failure.
                                res = res + new Result(typeof(RebateBillTask), 2519999, ResultSeverity.Error, e);
                            }
                            finally
                            {
                                // Commit or rollback depends on the combined result, so a failure
                                // in any step for this bill undoes every insert ApplyRebate made
                                // for it.
                                if (res.IsSuccess)
                                    res = res + Context.User.CommitTransaction("Initialize");
                                else
                                {
                                    // On failure, the rollback result and the saved log entry are
                                    // folded into res. The log entry is saved under the
                                    // rebates-and-adjustments exception type with the bill run and
                                    // schedule keys.
                                    res = res + Context.User.RollBackTransaction("Initialize");
                                    res = res + ProcessLog.Save(accountKey, res, this, Context.ClonedBillRun.BillRunKey, Context.User, UserExceptionProcessType.RebatesAndAdjustments, Context.ClonedBillRun.Schedule.ScheduleKey);
                                    // Replaces the whole accumulated result, including the
                                    // rollback and logging outcome, so a bill that failed after
                                    // retries does not stop the loop at the res.IsSuccess check.
                                    if (resetAfterRollback)
                                        res = Result.Success;   //  Set the Success so that it does not mark the invocation as error.
                                }
                            }
                        }
                    }
                }
            }
            else
                ProcessLog.Publish(ProcessLog.BillRunLog, this, " There are " + (eligibleBills.Tables.Count > 0 ? eligibleBills.Tables[0].Rows.Count : 0) + " Bills for Rebates.");

            // The final result is logged once here, in addition to the per-bill ProcessLog.Save
            // entries.
            if (res.HasFailed)
                Context.LogException(res, this);                        

            return res;
        }

        /// <summary>
        /// This method applies the rebate on the eligible entitlements.
        /// </summary>
        /// <param name="rowCount"></param>
        /// <param name="bills"></param>
        /// <param name="accountKey"></param>
        /// <param name="billLineItems"></param>
        /// <param name="eligibleIdentites"></param>
        /// <param name="rebateGroupIdentityList"></param>
        /// <param name="useProrate"></param>
        /// <param name="doNotExceedMax"></param>
        /// <returns>Result</returns>
        /// <anchor id="ApplyRebate#001" />
        private Result ApplyRebate(int rowCount, DataTable bills, int accountKey, DataRow[] billLineItems, IdentityList eligibleIdentites, RebateGroupIdentityList rebateGroupIdentityList, bool useProrate, bool doNotExceedMax)
        {
            // Works on a single bill. Each line item is matched to every eligible identity, and
            // only the identity with the largest calculated amount receives the rebate for that
            // line item.
            var res = Result.Success;

            // Line items are handled in the query's LINEITEMKEY order, which matters because each
            // saved rebate raises RebateAmount and so lowers the cap for the next line item.
            foreach (DataRow currentLItemRow in billLineItems)
            {
                // These track the winning identity for the current line item and are reset for
                // each line item.
                var highestRebateAmt = NullDefault.DecimalDefault;
                var highestRebateIdentityKey = NullDefault.StringDefault;
                // Each identity is tested for the line item's rebate group through the rebate
                // groups of its entitlement type.
                foreach (Identity currentIdentity in eligibleIdentites.Values)
                {
                    var digibilityFound = NullDefault.BoolDefault;
                    var entitlementTypeKey = NullDefault.IntDefault;
                    //Check for line item rebate group eligibility

                    foreach (IEntitlementTypeRebateGroup etrg in currentIdentity.EntitlementTypeObject.EntitlementTypeRebateGroups)
                    {
                        // The first rebate group of the entitlement type whose code equals the
                        // line item's REBATEGROUP wins, and its entitlement type key is used to
                        // load the effective rebate group.
                        if (etrg.RebateGroup.Equals(Converter.CastToString(currentLItemRow["REBATEGROUP"])))
                        {
                            digibilityFound = true;
                            entitlementTypeKey = etrg.EntitlementType.EntitlementTypeKey;
                            break;
                        }
                    }

                    //if the entitlement type is eligible then only process the rebate group.
                    if (digibilityFound == true)
                    {
                        // The effective rebate group is loaded as of the identity's
                        // RebatePeriodFrom, so different identities can get different versions of
                        // the same group code.
                        var rebateGroup = new RebateGroup(Context.User);
                        //Loads the effective rebate group for this identity and the rebate group.
                        res = res + rebateGroup.LoadEffectiveRebateGroup(currentIdentity.RebatePeriodFrom, entitlementTypeKey, Converter.CastToString(currentLItemRow["REBATEGROUP"]));

                        if (res.IsSuccess)
                        {
                            // The key is the rebate group code, a dash and the identity key; for
                            // example, group A and identity 7 give A-7. An existing entry keeps
                            // the running RebateAmount and other values from earlier line items
                            // and bills.
                            if (!rebateGroupIdentityList.TryGetValue(rebateGroup.RebateGroupCode + "-" + currentIdentity.IdentityKey, out RebateGroupIdentity rebateGroupIdentity))
                            {

                                // A new entry takes the operational flags that ApplyRebates passed
                                // in; CalculateRebateEssentials then fills in the limits and
                                // percentages for this identity and account.
                                rebateGroupIdentity = new RebateGroupIdentity()
                                {
                                    IdentityKey = currentIdentity.IdentityKey,
                                    RebateGroup = rebateGroup.RebateGroupCode,
                                    RebateGroupIdentityKey = rebateGroup.RebateGroupCode + "-" + currentIdentity.IdentityKey,
                                    //Setting the operational impact if any.
                                    UseProrateMethod = useProrate,
                                    DoNotExceedAnnualMax = doNotExceedMax
                                };

                                //Calculate the essentials, based on the offset and eligibility perioud.
                                res = res + rebateGroup.CalculateRebateEssentials(rebateGroupIdentity, currentIdentity, GetAccount(accountKey));

                                // A new entry is added to the shared list only when its essentials
                                // were calculated without failure, so a failed entry is built
                                // again on the next match.
                                if (res.IsSuccess)
                                {
                                    CalculateRebate(Convert.ToDecimal(currentLItemRow["LINEITEMAMOUNT"]), rebateGroupIdentity, currentIdentity, rebateGroup);
                                    rebateGroupIdentityList.Add(rebateGroupIdentity.RebateGroupIdentityKey, rebateGroupIdentity);
                                }
                            }
                            else
                            {
                                // For an existing entry, only the per-line-item amounts are
                                // recalculated; its essentials are not loaded again.
                                CalculateRebate(Convert.ToDecimal(currentLItemRow["LINEITEMAMOUNT"]), rebateGroupIdentity, currentIdentity, rebateGroup);
                            }

                            //Know which has the highest amount.
                            if (rebateGroupIdentity.CalculatedRebateAmount > highestRebateAmt)
                            {
                                // The comparison is strict, so on a tie the identity found first
                                // in eligibleIdentites keeps the win.
                                highestRebateAmt = rebateGroupIdentity.CalculatedRebateAmount;
                                highestRebateIdentityKey = rebateGroupIdentity.RebateGroupIdentityKey;
                            }
                        }
                    }
                }

                //Update the rebategroup identity with highest amount.
                if (highestRebateAmt > NullDefault.DecimalDefault)
                {
                    // Only the winner's running total grows. SaveRebateInfo reads the winner's
                    // CalculatedRebateAmount and CalculatedRolloverAmount, so it must run before
                    // the reset loop below clears them.
                    if (rebateGroupIdentityList.TryGetValue(highestRebateIdentityKey, out RebateGroupIdentity highestAmountRbIdentity))
                        highestAmountRbIdentity.RebateAmount = highestAmountRbIdentity.RebateAmount + highestRebateAmt;

                    // The rebate transaction records the winning identity's rebate period, so its
                    // Identity object is fetched by key from the bill's identity list.
                    if (eligibleIdentites.TryGetValue(highestAmountRbIdentity.IdentityKey, out Identity identityObj))
                        res += SaveRebateInfo(Converter.CastToInt(currentLItemRow["LINEITEMKEY"]), highestAmountRbIdentity, identityObj, accountKey, Converter.CastToInt(currentLItemRow["BILLKEY"]));
                }

                //Reset the calculated amounts of all the rebate group identities.
                foreach (RebateGroupIdentity rbIdentity in rebateGroupIdentityList.Values)
                {
                    // Clears the per-line-item amounts on every entry in the shared list,
                    // including entries from earlier bills, so a stale amount cannot win the
                    // comparison for the next line item.
                    rbIdentity.CalculatedRebateAmount = NullDefault.DecimalDefault;
                    rbIdentity.CalculatedRolloverAmount = NullDefault.DecimalDefault;
                }

                // After a failure, the remaining line items of this bill are not processed, and
                // the caller rolls back the whole bill.
                if (res.HasFailed)
                    break;
            }

            //Apply prorate amount if any.
            if (res.IsSuccess)
            {
                // With the prorate method, each entry whose total is still below its
                // ProRateMaximum gets a rollover-only rebate transaction. For example, a maximum
                // of 100 with 70 rebated writes a rollover of 30.
                if (useProrate)
                {
                    foreach (RebateGroupIdentity currentRbGpIdentity in rebateGroupIdentityList.Values)
                    {
                        // The loop covers every entry in the shared list, including those created
                        // by earlier bills. These rows use 1 for the line item key and the account
                        // transaction key, the default rebate amount, and the current bill's key.
                        if (currentRbGpIdentity.ProRateMaximum > NullDefault.DecimalDefault && currentRbGpIdentity.RebateAmount < currentRbGpIdentity.ProRateMaximum)
                            if (eligibleIdentites.TryGetValue(currentRbGpIdentity.IdentityKey, out Identity identityObj))
                                res += AddRebateTransaction(1, currentRbGpIdentity, identityObj, accountKey, Converter.CastToInt(bills.Rows[rowCount]["BILLKEY"]), 1, NullDefault.DecimalDefault, currentRbGpIdentity.ProRateMaximum - currentRbGpIdentity.RebateAmount);
                    }
                }
            }

            // Any failure here makes ApplyRebates roll back every insert for this bill, including
            // the rollover rows.
            return res;
        }

        /// <summary>
        /// This method loads an account object whether from a list of pre-loaded account or otherwise.
        /// </summary>
        /// <param name="accountKey"></param>
        /// <returns>Account</returns>
        /// <anchor id="GetAccount#001" />
        private IAccount GetAccount(int accountKey)
        {
            IAccount account = null;
            // The batch's own account is used when present, so its bills can supply the bill run
            // context; otherwise a new, empty account component is created for the current user.
            var batchProcessAccount = Accounts.Find(x => x.AccountKey == accountKey);

            if (batchProcessAccount != null)
                account = batchProcessAccount.GetAccountProxy();

            if (account == null)
                account = ServerApplication.NewComponent<IAccount>(Context.User);

            // Runs for both kinds of account; when the account came from a new component,
            // batchProcessAccount is null and the context is staged with no bill.
            CheckToStageBillGenerationContext(batchProcessAccount, account);

            return account;
        }

        /// <summary>
        /// This method check and stage the bill generation context for rebate. Without this, rebate will not be calculated without the bill run context.
        /// </summary>
        /// <param name="account"></param>
        /// <param name="proxyAccount"></param>
        /// <anchor id="CheckToStageBillGenerationContext#001" />
        private void CheckToStageBillGenerationContext(Account account, IAccount proxyAccount)
        {
            // The context is set only when no bill run is already in process on the account, so an
            // existing context is never replaced.
            if (proxyAccount.BillRunContext.BillRunInProcess == null)
            {
                Bill bill = null;

                // Only the first bill of the batch account is used, and it stays null when the
                // account is not in the batch or has no bills.
                if (account != null && account.Bills.Count > 0)
                    bill = account.Bills.First();       //It should be just one bill with this account level suppression.

                ((BillRunContext)proxyAccount.BillRunContext).SetCurrentBillContext(Context.ClonedBillRun, bill);
            }
        }

        /// <summary>
        /// This method contains the logic for calculating the rebates. 
        /// </summary>
        /// <param name="chargeAmount"></param>
        /// <param name="rebateGroupIdentity"></param>
        /// <param name="identity"></param>
        /// <param name="rebateGroup"></param>
        /// <anchor id="CalculateRebate#001" />
        private static void CalculateRebate(decimal chargeAmount, RebateGroupIdentity rebateGroupIdentity, Identity identity, RebateGroup rebateGroup)
        {
            // Sets CalculatedRebateAmount and, under the prorate method, CalculatedRolloverAmount
            // on the given entry; RebateAmount is updated only by ApplyRebate for the winning
            // identity.
            var rebateAmount = NullDefault.DecimalDefault;

            //Out of rebate group, RebatePercentage and FlatRebateAmount are mutually exclusive. 
            if (rebateGroupIdentity.RebatePercentage > NullDefault.DecimalDefault)
                rebateAmount = chargeAmount * (rebateGroupIdentity.RebatePercentage / 100) * (identity.EntitlementPercentage / 100);
            else if (rebateGroupIdentity.FlatRebateAmount > NullDefault.DecimalDefault)
                rebateAmount = (rebateGroupIdentity.FlatRebateAmount > chargeAmount) ? chargeAmount : rebateGroupIdentity.FlatRebateAmount;

            // With no annual maximum, the raw amount is used as it is and no rollover is
            // calculated. For example, a charge of 200 at a 10 percent rebate with 50 percent
            // entitlement gives 200 × 0.10 × 0.50 = 10. A flat rebate of 30 on a charge of 20
            // gives 20.
            if (rebateGroup.RebateAnnualMaximumOption == RebateGroupAnnualMax.NoAnnualMaximum)
            {
                rebateGroupIdentity.CalculatedRebateAmount = rebateAmount;
                return;
            }

            //-- get maximum allowed rebate amoount from qualified charge (apply Annual Maximum)
            var rebateMaximum = NullDefault.DecimalDefault;
            // Without DoNotExceedAnnualMax this stays at its default, and the maximum branch below
            // then caps the rebate at that default.
            var annualRebateMaximum = NullDefault.DecimalDefault;

            if (rebateGroupIdentity.DoNotExceedAnnualMax)
            {
                // The remaining annual room is the annual maximum minus this fiscal year's rebates
                // and the running total. For example, 500 − (420 + 60) = 20; a negative result is
                // floored to 0.
                annualRebateMaximum = rebateGroupIdentity.AnnualMaximumAmount - (rebateGroupIdentity.FiscalYearRebateAmount + rebateGroupIdentity.RebateAmount);
                annualRebateMaximum = (annualRebateMaximum < 0) ? 0 : annualRebateMaximum;
            }

            //Prorate operational method is intact.
            if (rebateGroupIdentity.UseProrateMethod)
            {
                // Room under the prorate method is the prorated maximum plus carried rollover,
                // minus what has already been rebated. For example, (100 + 20) − 90 = 30, so a
                // rebate of 10 stays 10 and a rebate of 50 is capped to 30.
                rebateMaximum = (rebateGroupIdentity.ProRateMaximum + rebateGroupIdentity.RollOverAmount) - rebateGroupIdentity.RebateAmount;

                if (rebateGroupIdentity.DoNotExceedAnnualMax)
                    rebateMaximum = (rebateMaximum > annualRebateMaximum) ? annualRebateMaximum : rebateMaximum;

                // The cap is applied after the optional annual limit, so the smaller of the two
                // remaining amounts wins.
                rebateGroupIdentity.CalculatedRebateAmount = (rebateAmount < rebateMaximum) ? rebateAmount : rebateMaximum;

                // When earlier rebates already exceed the prorated maximum, this line item's whole
                // rebate is recorded as a negative rollover that draws on the carried amount.
                if (rebateGroupIdentity.RebateAmount > rebateGroupIdentity.ProRateMaximum)
                    rebateGroupIdentity.CalculatedRolloverAmount = 0 - rebateGroupIdentity.CalculatedRebateAmount;
                else
                {
                    // Otherwise the rollover is the prorated maximum minus the new total. For
                    // example, 100 − (25 + 90) = −15 records 15 drawn beyond the prorated share,
                    // while any positive remainder is set to 0 below.
                    rebateGroupIdentity.CalculatedRolloverAmount = rebateGroupIdentity.ProRateMaximum - (rebateGroupIdentity.CalculatedRebateAmount + rebateGroupIdentity.RebateAmount);

                    if (rebateGroupIdentity.CalculatedRolloverAmount > 0)
                        rebateGroupIdentity.CalculatedRolloverAmount = 0;
                }
            }
            else //Maximum operational method is intact.
            {
                // In the maximum branch the rebate is capped only by the remaining annual room,
                // and no rollover is calculated.
                rebateGroupIdentity.CalculatedRebateAmount = (rebateAmount < annualRebateMaximum) ? rebateAmount : annualRebateMaximum;
            }
        }

        /// <summary>
        /// This method load the rebate eligible bills and line items.
        /// </summary>
        /// <param name="eligibleBills"></param>
        /// <returns>Result</returns>
        /// <anchor id="GetRebateEligibleBillsAndLineItems#001"/>
        private Result GetRebateEligibleBillsAndLineItems(ref DataSet eligibleBills)
        {
            var res = Result.Success;
            var dbParameters = new DBParameterCollection();
            var sbQuery = new StringBuilder();

            // The bill run key is bound as a parameter; account keys are added to the same
            // collection by CreateParameters below.
            dbParameters.Add(new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32));

            // DISTINCT together with the line item key keeps one row per line item, even if the
            // joins produce duplicates.
            sbQuery.Append(" SELECT DISTINCT BILL.BILLKEY, BILL.BILLPERFRDATE AS BILLINGPERIODFROM, BILL.BILLPERTODATE AS BILLINGPERIODTO, BILL.ACCOUNTKEY, LINEITEM.LINEITEMKEY,");
            sbQuery.Append(" LINEITEM.LINEITEMAMT AS LINEITEMAMOUNT, LINEITEM.LINEITEMSETUPKEY, LINEITEMSETUP.REBATEGROUP");
            sbQuery.Append(" FROM BILLING.BILL Bill");
            sbQuery.Append(" INNER JOIN BILLING.LINEITEM LineItem ON Bill.BillKey = LineItem.BillKey");
            sbQuery.Append(" INNER JOIN BILLING.LINEITEMSETUP LineItemSetup ON LineItem.LineItemSetupKey = LineItemSetup.LineItemSetupKey");
            // Only line items with a positive amount and a rebate group qualify, and bill key 1 is
            // excluded by the BillKey > 1 condition.
            sbQuery.Append(" WHERE LineItem.BillKey > 1 AND LineItem.LINEITEMAMT>0 AND LineItemSetup.RebateGroup IS NOT NULL");

            // CreateParameters receives the commit number, the selected accounts and the parameter
            // collection; its returned entries are joined with commas into the IN list.
            var arrAccounts = Billing.BillingCommon.HelperMethods.CreateParameters(Context.ClonedBillRun.CommitNumber, Context.ClonedBillRun.SelectedAccounts, dbParameters);
            sbQuery.Append(string.Format(" AND Bill.Accountkey in ({0}) ", string.Join(",", arrAccounts.Select(x => x).ToArray())));

            sbQuery.Append(" AND Bill.BillRunKey = @BillRunKey ");

            // The ordering fixes both the bill order and the line item order within a bill, and
            // ApplyRebate depends on that order when it accumulates totals.
            sbQuery.Append(" ORDER BY BILLKEY, LINEITEMKEY");

            // The DataSet passed by reference is filled here; the caller checks both the result
            // and the table count before using it.
            res += DatabaseOperations.ExecuteSelectQuery(sbQuery.ToString(), dbParameters, Context.User, ref eligibleBills);

            return res;
        }

        /// <summary>
        /// This method saves the rebate info.
        /// </summary>
        /// <param name="lineItemKey"></param>
        /// <param name="rebateGroupIdentity"></param>
        /// <param name="identity"></param>
        /// <param name="accountKey"></param>
        /// <param name="billKey"></param>
        /// <returns></returns>
        private Result SaveRebateInfo(long lineItemKey, RebateGroupIdentity rebateGroupIdentity, Identity identity, int accountKey, int billKey)
        {
            var res = Result.Success;            
            // Holds the new account transaction key, which links the rebate transaction row to its
            // account transaction row.
            long accountTransactionKey = NullDefault.IntDefault;

            // The account transaction is written first because its key is needed by the rebate
            // transaction insert.
            res = res + AddRebateAccountTransaction(lineItemKey, rebateGroupIdentity, accountKey, billKey, ref accountTransactionKey);

            // The rebate transaction is skipped when the account transaction fails, and the
            // caller's rollback then removes any partial work.
            if (res.IsSuccess)
                res = res + AddRebateTransaction(lineItemKey, rebateGroupIdentity, identity, accountKey, billKey, accountTransactionKey, rebateGroupIdentity.CalculatedRebateAmount, rebateGroupIdentity.CalculatedRolloverAmount);
            
            return res;
        }

        /// <summary>
        /// This method add the account transaction for rebate
        /// </summary>
        /// <param name="lineItemKey"></param>
        /// <param name="rebateGroupIdentity"></param>
        /// <param name="accountKey"></param>
        /// <param name="billKey"></param>
        /// <param name="accountTransactionKey"></param>
        /// <returns></returns>
        private Result AddRebateAccountTransaction(long lineItemKey, RebateGroupIdentity rebateGroupIdentity, int accountKey, int billKey, ref long accountTransactionKey)
        {
            var res = Result.Success;

            // The cloned bill run's database flag selects the SQL Server or the Oracle statement;
            // both return the new account transaction key by reference.
            if (Context.ClonedBillRun.IsSQLServer)
                res = res + AddRebateAccountTransactionSql(lineItemKey, rebateGroupIdentity.CalculatedRebateAmount, accountKey, billKey, ref accountTransactionKey);
            else
                res = res + AddRebateAccountTransaction_Oracle(lineItemKey, rebateGroupIdentity.CalculatedRebateAmount, accountKey, ref accountTransactionKey);

            return res;
        }

        /// <summary>
        /// This method add the account transaction for rebate to SQL Server databse
        /// </summary>
        /// <param name="lineItemKey"></param>
        /// <param name="rebateAmount"></param>
        /// <param name="accountKey"></param>
        /// <param name="billKey"></param>
        /// <param name="accountTransactionKey"></param>
        /// <returns></returns>      
        private Result AddRebateAccountTransactionSql(long lineItemKey, decimal rebateAmount, int accountKey, int billKey, ref long accountTransactionKey)
        {
            var res = Result.Success;
            var dbParameters = new DBParameterCollection();
            var sbQuery = new StringBuilder();

            dbParameters.Add(new DBParameter("@LineItemKey", lineItemKey, DbType.Int64));
            // The rebate posts as a credit, so the amount is rounded to two places and negated.
            // Math.Round rounds midpoints to even by default, so 12.345 is stored as −12.34.
            dbParameters.Add(new DBParameter("@RebateAmount", 0 - Math.Round(rebateAmount, 2), DbType.Currency));
            // Parsing the enum's own name returns the same member, so the parameter holds the
            // integer value of TransactionType.Rebate; the designator below works the same way.
            dbParameters.Add(new DBParameter("@TypeCharge", (int)Enum.Parse(typeof(TransactionType), Converter.CastToString(TransactionType.Rebate)), DbType.Int32));
            dbParameters.Add(new DBParameter("@TypePrincipal", (int)Enum.Parse(typeof(TransactionDesignator), Converter.CastToString(TransactionDesignator.Principal)), DbType.Int32));
            dbParameters.Add(new DBParameter("@AccountKey", accountKey, DbType.String));
            dbParameters.Add(new DBParameter("@EmployeeId", Context.User.Employee.EmployeeID, DbType.String));
            dbParameters.Add(new DBParameter("@TransactionDateTime", Context.ClonedBillRun.BillGenerateDate, DbType.DateTime));
            dbParameters.Add(new DBParameter("@BillKey", billKey, DbType.Int32));


            // REFTRANNO and ADJUSTMENTKEY are written as the constant 1, and TRANBY and ADDBY both
            // take the current employee's ID.
            sbQuery.Append(" INSERT INTO BILLING.ACCTTRAN ( LINEITEMKEY,REFTRANNO,TRANAMT,TRANSACTIONTYPE,TRANSACTIONDESIGNATOR,ACCOUNTKEY, ADJUSTMENTKEY, TRANBY,TRANDATE,ADDBY ) ");
            sbQuery.Append(" values ( @LineItemKey,1,@RebateAmount,@TypeCharge,@TypePrincipal,@AccountKey,1, ");
            sbQuery.Append(" @EmployeeId,@TransactionDateTime,@EmployeeId );SELECT SCOPE_IDENTITY();");      

            // SCOPE_IDENTITY at the end of the batch returns the identity value generated by this
            // insert, and that value is written into accountTransactionKey.
            res += DatabaseOperations.ExecuteNonSelectAndGetPrimaryKey(sbQuery.ToString(), dbParameters, Context.User, ref accountTransactionKey);
            
            return res;
        }

        /// <summary>
        /// This method add the account transaction for rebate to Oracle database
        /// </summary>
        /// <param name="lineItemKey"></param>
        /// <param name="rebateAmount"></param>
        /// <param name="accountKey"></param>
        /// <param name="accountTransactionKey"></param>
        /// <returns></returns>      
        private Result AddRebateAccountTransaction_Oracle(long lineItemKey, decimal rebateAmount, int accountKey, ref long accountTransactionKey)
        {
            var res = Result.Success;
            var dbParameters = new DBParameterCollection();
            var sbQuery = new StringBuilder();
            // Under Oracle the key is reserved before the insert and written into TRANNO, instead
            // of being read back afterwards.
            var accountTranKey = NullDefault.IntDefault;

            //Get the table by key
            res += DatabaseOperations.GetOraclePrimaryKey("ACCTTRAN", Context.User, ref accountTranKey);

            if (res.IsSuccess)
            {
                // Unlike the SQL Server statement, this one has no bill key parameter.
                dbParameters.Add(new DBParameter("@AccountTranKey", accountTranKey, DbType.Int32));
                dbParameters.Add(new DBParameter("@LineItemKey", lineItemKey, DbType.Int64));
                dbParameters.Add(new DBParameter("@RebateAmount", 0 - Math.Round(rebateAmount, 2), DbType.Currency));
                dbParameters.Add(new DBParameter("@TypeCharge", (int)Enum.Parse(typeof(TransactionType), Converter.CastToString(TransactionType.Rebate)), DbType.Int32));
                dbParameters.Add(new DBParameter("@TypePrincipal", (int)Enum.Parse(typeof(TransactionDesignator), Converter.CastToString(TransactionDesignator.Principal)), DbType.Int32));
                dbParameters.Add(new DBParameter("@AccountKey", accountKey, DbType.String));
                dbParameters.Add(new DBParameter("@EmployeeId", Context.User.Employee.EmployeeID, DbType.String));
                dbParameters.Add(new DBParameter("@TransactionDateTime", Context.ClonedBillRun.BillGenerateDate, DbType.DateTime));

                sbQuery.Append("INSERT INTO BILLING.ACCTTRAN ( TRANNO,LINEITEMKEY,REFTRANNO,TRANAMT,TRANSACTIONTYPE,TRANSACTIONDESIGNATOR,ACCOUNTKEY,ADJUSTMENTKEY,TRANBY,TRANDATE,ADDBY ) ");
                sbQuery.Append(" values ( @AccountTranKey,@LineItemKey,1,@RebateAmount,@TypeCharge,@TypePrincipal,@AccountKey,1, ");
                sbQuery.Append("@EmployeeId,@TransactionDateTime,@EmployeeId)");

                res += DatabaseOperations.ExecuteNonSelectQuery(sbQuery.ToString(), dbParameters, Context.User);

                // The reserved key is passed back only after the insert succeeds, so a failed
                // insert leaves the caller's key unchanged.
                if (res.IsSuccess)
                    accountTransactionKey = accountTranKey;
            }
            return res;
        }

        /// <summary>
        /// This method add the transaction for the rebate 
        /// </summary>
        /// <param name="lineItemKey"></param>
        /// <param name="rebateGroupIdentity"></param>
        /// <param name="identity"></param>
        /// <param name="accountKey"></param>
        /// <param name="billKey"></param>
        /// <param name="accountTransactionKey"></param>
        /// <param name="rebateAmount"></param>
        /// <param name="rolloverAmount"></param>
        /// <returns></returns>
        private Result AddRebateTransaction(long lineItemKey, RebateGroupIdentity rebateGroupIdentity, Identity identity, int accountKey, int billKey, long accountTransactionKey, decimal rebateAmount, decimal rolloverAmount)
        {
            var res = Result.Success;

            // Dispatches to the SQL Server or Oracle insert; both store the rebate and rollover
            // amounts without negating them.
            if (Context.ClonedBillRun.IsSQLServer)
                res = res + AddRebateTransactionSql(lineItemKey, accountKey, billKey, Context.ClonedBillRun.BillRunKey, accountTransactionKey, rebateGroupIdentity, identity, rebateAmount, rolloverAmount);
            else
                res = res + AddRebateTransaction_Oracle(lineItemKey, accountKey, billKey, Context.ClonedBillRun.BillRunKey, accountTransactionKey, rebateGroupIdentity, identity, rebateAmount, rolloverAmount);

            return res;
        }

        /// <summary>
        /// This method add the transaction for the rebate to SQL Server database
        /// </summary>
        /// <param name="lineItemKey"></param>
        /// <param name="accountKey"></param>
        /// <param name="billKey"></param>
        /// <param name="billRunKey"></param>
        /// <param name="accountTransactionKey"></param>
        /// <param name="rebateGroupIdentity"></param>
        /// <param name="identity"></param>
        /// <param name="rebateAmount"></param>
        /// <param name="rolloverAmount"></param>
        /// <returns></returns>
        private Result AddRebateTransactionSql(long lineItemKey, int accountKey, int billKey, int billRunKey, long accountTransactionKey, RebateGroupIdentity rebateGroupIdentity, Identity identity, decimal rebateAmount, decimal rolloverAmount)
        {
            var res = Result.Success;
            var dbParameters = new DBParameterCollection();
            var sbQuery = new StringBuilder();

            dbParameters.Add(new DBParameter("@AccountKey", accountKey, DbType.Int32));
            dbParameters.Add(new DBParameter("@BillKey", billKey, DbType.Int32));
            dbParameters.Add(new DBParameter("@BillRunKey", billRunKey, DbType.Int32));
            dbParameters.Add(new DBParameter("@AccountTransactionKey", accountTransactionKey, DbType.Int64));
            dbParameters.Add(new DBParameter("@IdentityKey", rebateGroupIdentity.IdentityKey, DbType.Int32));
            dbParameters.Add(new DBParameter("@LineItemKey", lineItemKey, DbType.Int64));
            // The rebate and rollover are stored as given and rounded to two places, unlike the
            // negated amount in ACCTTRAN.
            dbParameters.Add(new DBParameter("@RebateAmount", Math.Round(rebateAmount, 2), DbType.Currency));
            dbParameters.Add(new DBParameter("@RebateGroup", rebateGroupIdentity.RebateGroup, DbType.String));
            dbParameters.Add(new DBParameter("@RolloverAmount", Math.Round(rolloverAmount, 2), DbType.Currency));
            // The period columns come from the identity's rebate period, not from the bill's
            // billing period.
            dbParameters.Add(new DBParameter("@PeriodFromdate", identity.RebatePeriodFrom, DbType.DateTime));
            dbParameters.Add(new DBParameter("@PerioToDate", identity.RebatePeriodTo, DbType.DateTime));     
            dbParameters.Add(new DBParameter("@EmployeeId", Context.User.Employee.EmployeeID, DbType.String));

            // The SQL Server table generates its own key, so no key column is listed, unlike the
            // Oracle statement.
            sbQuery.Append(" INSERT INTO BILLING.REBATETRANSACTION (");
            sbQuery.Append("ACCOUNTKEY,BILLRUNKEY,BILLKEY,LINEITEMKEY,TRANSACTIONBY,REBATEAMOUNT,REBATEGROUP,ROLLOVERAMOUNT,");
            sbQuery.Append("ACCOUNTTRANSACTIONNUMBER,IDKEY,PERIODFROMDATE,PERIODTODATE ");
            sbQuery.Append(") values ( @AccountKey,@BillRunKey,@BillKey,@LineItemKey,@EmployeeId,@RebateAmount,@RebateGroup,@RolloverAmount,");
            sbQuery.Append(" @AccountTransactionKey,@IdentityKey,@PeriodFromdate,@PerioToDate )");
            
            // Nothing is returned besides the result, because no later step needs the rebate
            // transaction key.
            res += DatabaseOperations.ExecuteNonSelectQuery(sbQuery.ToString(), dbParameters, Context.User);

            return res;
        }

        /// <summary>
        /// This method add the transaction for the rebate to Oracle database
        /// </summary>
        /// <param name="lineItemKey"></param>
        /// <param name="accountKey"></param>
        /// <param name="billKey"></param>
        /// <param name="billRunKey"></param>
        /// <param name="accountTransactionKey"></param>
        /// <param name="rebateGroupIdentity"></param>
        /// <param name="identity"></param>
        /// <param name="rebateAmount"></param>
        /// <param name="rolloverAmount"></param>
        /// <returns></returns>
        private Result AddRebateTransaction_Oracle(long lineItemKey, int accountKey, int billKey, int billRunKey, long accountTransactionKey, RebateGroupIdentity rebateGroupIdentity, Identity identity, decimal rebateAmount, decimal rolloverAmount)
        {
            var res = Result.Success;
            var dbParameters = new DBParameterCollection();
            var sbQuery = new StringBuilder();
            // Filled by GetOraclePrimaryKey for REBATETRANSACTION, and the insert runs only when
            // that lookup succeeds.
            var tranKey = NullDefault.IntDefault;

            //Get the primary key
            res += DatabaseOperations.GetOraclePrimaryKey("REBATETRANSACTION", Context.User, ref tranKey);

            if (res.IsSuccess)
            {
                // The reserved key is written explicitly into REBATETRANSACTIONKEY.
                dbParameters.Add(new DBParameter("@RebateTranKey", tranKey, DbType.Int32));
                dbParameters.Add(new DBParameter("@AccountKey", accountKey, DbType.Int32));
                dbParameters.Add(new DBParameter("@BillKey", billKey, DbType.Int32));
                dbParameters.Add(new DBParameter("@BillRunKey", billRunKey, DbType.Int32));
                dbParameters.Add(new DBParameter("@AccountTransactionKey", accountTransactionKey, DbType.Int32));
                dbParameters.Add(new DBParameter("@IdentityKey", rebateGroupIdentity.IdentityKey, DbType.Int32));
                dbParameters.Add(new DBParameter("@LineItemKey", lineItemKey, DbType.Int64));
                dbParameters.Add(new DBParameter("@RebateAmount", Math.Round(rebateAmount, 2), DbType.Currency));
                dbParameters.Add(new DBParameter("@RebateGroup", rebateGroupIdentity.RebateGroup, DbType.String));
                dbParameters.Add(new DBParameter("@RolloverAmount", Math.Round(rolloverAmount, 2), DbType.Currency));
                dbParameters.Add(new DBParameter("@PeriodFromdate", identity.RebatePeriodFrom, DbType.DateTime));
                dbParameters.Add(new DBParameter("@PerioToDate", identity.RebatePeriodTo, DbType.DateTime));
                dbParameters.Add(new DBParameter("@EmployeeId", Context.User.Employee.EmployeeID, DbType.String));
                
                sbQuery.Append(" INSERT INTO BILLING.REBATETRANSACTION (");
                sbQuery.Append("REBATETRANSACTIONKEY,ACCOUNTKEY,BILLRUNKEY,BILLKEY,LINEITEMKEY,TRANSACTIONBY,REBATEAMOUNT,REBATEGROUP,ROLLOVERAMOUNT,");
                sbQuery.Append("ACCOUNTTRANSACTIONNUMBER,IDKEY,PERIODFROMDATE,PERIODTODATE ");            
                sbQuery.Append(" ) values ( @RebateTranKey,@AccountKey,@BillRunKey,@BillKey,@LineItemKey,@EmployeeId,@RebateAmount,@RebateGroup,@RolloverAmount,");
                sbQuery.Append(" @AccountTransactionKey,@IdentityKey,@PeriodFromdate,@PerioToDate )");

                // A failed insert is returned to ApplyRebate, which stops the bill's loop, and
                // ApplyRebates then rolls back every row written for that bill.
                res += DatabaseOperations.ExecuteNonSelectQuery(sbQuery.ToString(), dbParameters, Context.User);
            }
            return res;
        }

        #endregion
    }
    #endregion
}
