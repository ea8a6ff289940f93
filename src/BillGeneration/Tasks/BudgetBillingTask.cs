/*
 * Runs the budget billing stage of a bill run for one batch of accounts. It activates initiated
 * plans, loads plan details, spreads each bill's plan budget over its variable line items,
 * schedules and processes settlements, and then cancels ended plans or unenrolls accounts. Invoke
 * runs these steps in order over ValidBBAccountsInCurrentBatch, adding each step's Result and
 * skipping later steps once a step fails or the run is halting. Failures for a single account go
 * to Accounts.AddFailedAccount, and the loop moves on to the next account. A cancel-rebill run
 * redistributes variance from the reversed bill instead of scheduling settlements, and skips all
 * three settlement steps when the reversed bill's plan is already fully settled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing.BatchProcesses.BillGeneration.BudgetBilling;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BatchProcesses.BillGeneration.LineItems;
using Welririx.Core;
using Welririx.Core.BatchManager;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Extensions;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Tasks
{
    /// <summary>
    /// Depends on Context.ClonedBillRun for the bill type, the billing period end date and the
    /// cancel-rebill flags. Depends on Accounts for the batch and for tracking failed accounts.
    /// </summary>
    public sealed class BudgetBillingTask : BillGenerationTask
    {
        private const string FailureSchedulingSettlementsMsgId = "FailureSchedulingSettlements";
        private const string FailureProcessingScheduledSettlementsMsgId = "FailureProcessingSettlements";
    
        private const string FinalizeAccountStatus = "F";
        private IEnumerable<Account> _bbAccountsInCurrentBatch;

        public BudgetBillingTask() { }
        public BudgetBillingTask(BillGenerationContext context, AccountList accounts) : base(context, accounts) { }

        /// <summary>
        /// The query is deferred, so each access filters EligibleAccounts again. Methods that loop
        /// more than once call ToList first. An account qualifies only when it is on budget billing
        /// and has at least one bill, which lets later code take Bills.FirstOrDefault() without
        /// finding an empty list.
        /// </summary>
        public IEnumerable<Account> ValidBBAccountsInCurrentBatch
        {
            get
            {
                return Accounts.EligibleAccounts.Where(account => account.IsOnBudgetBilling && account.Bills.Count > 0);
            }
        }

        public override void Invoke()
        {
            var result = Result.Success;
            try
            {
                if (!IsHalting)
                {
                    // Count() enumerates the deferred filter here and again on the next line.
                    ProcessLog.Publish(ProcessLog.BillRunLog, this, $"{ValidBBAccountsInCurrentBatch.Count()} qualifying Budget Billing Accounts were found for processing.");
                    if (ValidBBAccountsInCurrentBatch.Count() > 0)
                    {

                        #region "Preprocessing of BB Accounts"
                        ProcessLog.Publish(ProcessLog.BillRunLog, this, "Updating initiated plans to active started.");
                        // The activation update and the detail load both run whatever the other's
                        // result is. Only the steps guarded by CanContinue stop on an earlier
                        // failure.
                        result += SetActiveBudgetBillingPlans();
                        if (result.IsSuccess)
                        {
                            ProcessLog.Publish(ProcessLog.BillRunLog, this, "Updating initiated plans to active ended successfully.");
                        }

                        ProcessLog.Publish(ProcessLog.BillRunLog, this, "Loading budget billing plan details started.");
                        // The returned result reflects only the last account processed, because
                        // the method resets its result for each account. Earlier per-account
                        // failures are recorded as failed accounts and do not block the later
                        // steps.
                        result += LoadBudgetBillingPlanDetails();
                        if (result.IsSuccess)
                        {
                            ProcessLog.Publish(ProcessLog.BillRunLog, this, "Loading budget billing plan details ended successfully.");
                        }

                        // Always false outside a cancel-rebill run, so normal runs always reach
                        // the calculation and settlement steps.
                        if (!IsReversedBillFullySettled())
                        {
                            if (CanContinue(result))
                            {
                                ProcessLog.Publish(ProcessLog.BillRunLog, this, "Calculating budgeted amounts for budgeted bills started.");
                                result += CalculateBudgetedAmountForBills();

                                if (result.IsSuccess)
                                {
                                    ProcessLog.Publish(ProcessLog.BillRunLog, this, "Calculating budgeted amounts for budgeted bills ended successfully.");
                                }
                            }

                            if (CanContinue(result))
                            {
                                ProcessLog.Publish(ProcessLog.BillRunLog, this, "Processing scheduled settlements started.");
                                // A cancel-rebill run redistributes the reversed bill's variance
                                // instead of creating new settlement schedules.
                                if (Context.ClonedBillRun.IsCancelReBill)
                                {
                                    result += ScheduleSettlementsForCancelRebill();
                                }
                                else
                                {
                                    result += ScheduleSettlements();
                                }
                                if (result.IsSuccess)
                                {
                                    ProcessLog.Publish(ProcessLog.BillRunLog, this, "Processing scheduled settlements ended successfully.");
                                }
                            }

                            // Processes the schedules stored for the batch, including any that
                            // ScheduleSettlements has just created.
                            if (CanContinue(result))
                            {
                                ProcessLog.Publish(ProcessLog.BillRunLog, this, "Processing scheduled settlements started.");
                                result += ProcessScheduledSettlements();
                                if (result.IsSuccess)
                                {
                                    ProcessLog.Publish(ProcessLog.BillRunLog, this, "Processing scheduled settlements ended successfully.");
                                }
                            }
                        }

                        // Runs even when the reversed bill is fully settled, so plan cancellation
                        // and unenrollment still happen in that case.
                        if (CanContinue(result))
                        {
                            ProcessLog.Publish(ProcessLog.BillRunLog, this, "Processing unenrollment and cancel plan actions started.");
                            result += ProcessCancelPlanAction();
                            if (result.IsSuccess)
                            {
                                ProcessLog.Publish(ProcessLog.BillRunLog, this, "Processing unenrollment and cancel plan actions ended successfully.");
                            }
                        }

                        #endregion
                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception thrown by a step ends the remaining steps. It is turned into an
                // error result and logged through the context.
                result += new Result(2519999, ResultSeverity.Error, ex);

                Context.LogException(result, this);
            }

            // A successful run is reported as whatever ProcessHelper.GetWarningResult returns.
            if (result.IsSuccess) result = ProcessHelper.GetWarningResult();
            // Adds to the existing result rather than replacing it, so results from earlier
            // invocations are kept.
            LastInvocationResult = LastInvocationResult + result;
        }

        /// <summary>
        /// Uses only the first qualifying account's first bill. This assumes a cancel-rebill batch
        /// holds the single account being rebilled.
        /// </summary>
        private Result ScheduleSettlementsForCancelRebill()
        {
            var result = Result.Success;

            #region "retrieve variants from reversed bill"
            IDictionary<int, decimal> varianceList = new Dictionary<int, decimal>();
            var budgetedBill = ValidBBAccountsInCurrentBatch.FirstOrDefault().Bills.FirstOrDefault();
            IBill reversedBill = ServerApplication.NewComponent<IBill>();
            reversedBill.BillKey = Context.ClonedBillRun.ReversedBillKey;
            // A failed load is added to result, but the steps below still read the reversed bill's
            // settlement and plan.
            result += reversedBill.LoadByKey();
            // Links the new bill to the reversed bill's settlement and plan, so the redistribution
            // works against the same settlement.
            budgetedBill.SettlementKey = reversedBill.Settlement.SettlementKey;
            budgetedBill.BudgetBillingPlanKey = reversedBill.BudgetBillingPlan.BudgetBillingPlanKey;
            // Sums Variance per settlement line item setup key. Because GroupBy yields unique
            // keys, Dictionary.Add below cannot hit a duplicate key.
            var varianceSetting = budgetedBill.LineItemList.Cast<BaseLineItem>()
                                                    .Where(li => li.IsVariant)
                                                    .GroupBy(li => li.LineItemSetup.SettlementLineItemSetup.LineItemSetupKey)
                                                    .Select(g => new { SettlementSetupKey = g.Key, Variance = g.Sum(i => i.Variance) });
            foreach (var varianceItem in varianceSetting)
            {
                varianceList.Add(varianceItem.SettlementSetupKey, varianceItem.Variance);
            }
            #endregion

            #region "redistribute variants"
            result += reversedBill.BudgetBillingPlan.ReDistributeVarianceForCancelRebill(reversedBill, varianceList);
            #endregion

            return result;
        }

        /// <summary>
        /// Loads the reversed bill only in a cancel-rebill run and asks its plan whether it is
        /// fully settled. In any other run it returns false.
        /// </summary>
        private bool IsReversedBillFullySettled()
        {
            var isFullySettled = false;
            if (Context.ClonedBillRun.IsCancelReBill)
            {
                var reversedBill = ServerApplication.NewComponent<IBill>();
                reversedBill.BillKey = Context.ClonedBillRun.ReversedBillKey;
                reversedBill.LoadByKey().Assert();
                reversedBill.BudgetBillingPlan.IsFullySettled(reversedBill, out isFullySettled).Assert();
            }

            return isFullySettled;
        }

        /// <summary>
        /// Computes the budgeted amounts from each qualifying account's first bill. Any bill whose
        /// calculation fails or throws is recorded as a failed account.
        /// </summary>
        private Result CalculateBudgetedAmountForBills()
        {
            var result = Result.Success;

            IEnumerable<Bill> budgetedBills = ValidBBAccountsInCurrentBatch.Select(account => account.Bills.FirstOrDefault());
            foreach (var budgetedBill in budgetedBills)
            {
                if (budgetedBill != null)
                {
                    // The result is reset for each bill, so only that bill's failure marks its
                    // account. The value returned at the end reflects only the last bill
                    // processed.
                    result = Result.Success;
                    // A bill is calculated only when its account has an active plan for the bill's
                    // type that starts on or before the billing period end date. Otherwise the
                    // bill is left as is.
                    var plan = budgetedBill.Account.BudgetBillingPlans.GetActiveBudgetBillingPlan(budgetedBill.BillType.BillTypeKey);
                    //only process with active plans that effective prior/same bill paramter
                    if (plan != null && plan.StartDate <= Context.ClonedBillRun.BillingPeriodToDate)
                    {
                        try
                        {
                            result += CalculateBudgetedAmountForBill(budgetedBill, plan);
                        }
                        catch (Exception ex)
                        {
                            result += new Result(-1, ResultSeverity.Error, ex);
                        }

                        if (result.HasFailed)
                        {
                            Accounts.AddFailedAccount(budgetedBill.Account, result, Context.ClonedBillRun);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps the total of budget-included line items equal to the plan's BudgetedAmount by
        /// rescaling only the variant items. Non-variant items keep their amounts.
        /// </summary>
        private Result CalculateBudgetedAmountForBill(Bill budgetedBill, BudgetBillingPlan plan)
        {
            var result = Result.Success;
            // Membership in both filters depends only on setup flags, not on Amount. The deferred
            // queries therefore return the same items after the amounts below are changed.
            var lineItemsFinalizedFirst = budgetedBill.LineItemList.Where(lineitem => lineitem.LineItemSetup.IncludeInBudgetedAmount);
            var lineItemsWithIsVariant = lineItemsFinalizedFirst.Where(lineitem => lineitem.LineItemSetup.IsBudgetBillingVariant);

            var budgetedTotal = lineItemsFinalizedFirst.Sum(lineitem => lineitem.Amount);
            var variantTotal = lineItemsWithIsVariant.Sum(lineitem => lineitem.Amount);
            var nonVariantTotal = budgetedTotal - variantTotal;
            // Worked example: plan 100 with fixed 30, variant A 40 and variant B 20 gives
            // budgetedTotal 90, variantTotal 60, nonVariantTotal 30 and budgetRemainder 70.
            var budgetRemainder = plan.BudgetedAmount - nonVariantTotal;

            // A bill with no included or no variant items is left unchanged, and its result stays
            // successful.
            if (lineItemsFinalizedFirst.Count() > 0 && lineItemsWithIsVariant.Count() > 0)
            {
                #region "Validation"
                // Fails when the fixed items alone exceed the plan amount, because the variant
                // items would then need a negative total.
                result += ValidateBudgetedNonVariantAmount(plan.BudgetedAmount, nonVariantTotal);
                #endregion"Validation"

                if (result.IsSuccess)
                {
                    budgetedBill.BudgetBillingPlanKey = plan.PlanKey;
                    // Marks every included item and keeps each variant's original charge in
                    // ActualAmount before Amount is overwritten.
                    lineItemsFinalizedFirst.ToList().ForEach(lineitem => lineitem.IncludedInBudgetedAmount = true);
                    lineItemsWithIsVariant.ToList().ForEach(lineitem =>
                    {
                        lineitem.ActualAmount = lineitem.Amount;
                        lineitem.IsVariant = true;
                    });

                    //Calculate Even Distribution
                    if (HasNegativeConsumption(lineItemsWithIsVariant))
                    {
                        // When any variant amount is negative, the same shift is applied to every
                        // variant item, because proportional weighting on mixed-sign amounts would
                        // not share the budget sensibly.
                        CalculateEqualDistribution(lineItemsWithIsVariant, variantTotal, budgetRemainder);
                    }
                    else
                    {
                        //Calculate Percent Distribution
                        CalculateWeightedDistribution(lineItemsWithIsVariant, variantTotal, budgetRemainder);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns an error when the non-variant total is larger than the budgeted amount. Equal
        /// values pass.
        /// </summary>
        private Result ValidateBudgetedNonVariantAmount(decimal budgetedAmount, decimal budgetedNonVariant)
        {
            if (budgetedNonVariant > budgetedAmount)
            {
                return new Result(-1, ResultSeverity.Error, "The Non-Variable line items exceed the budgeted amount for the budget billing plan.");
            }
            return Result.Success;
        }

        private bool HasNegativeConsumption(IEnumerable<BaseLineItem> lineItems)
        {
            return lineItems.Any(lineitem => lineitem.Amount < 0);
        }

        /// <summary>
        /// Here budgetedAmount is the budget remainder for the variant items. With the earlier
        /// example, A becomes round(40*70/60) = 46.67 and B becomes round(20*70/60) = 23.33, which
        /// sum to 70.00.
        /// </summary>
        private void CalculateWeightedDistribution(IEnumerable<BaseLineItem> lineItems, decimal variantTotal, decimal budgetedAmount)
        {
            foreach (var lineitem in lineItems)
            {
                // A variantTotal of zero makes this decimal division throw.
                // CalculateBudgetedAmountForBills catches the exception and records the account as
                // failed.
                lineitem.Amount = Math.Round(((lineitem.Amount * budgetedAmount) / variantTotal), 2);
            }

            RoundLastVariantLineItem(lineItems, budgetedAmount);
        }

        private void CalculateEqualDistribution(IEnumerable<BaseLineItem> lineItems, decimal variantTotal, decimal budgetedAmount)
        {
            var count = lineItems.Count();
            // diff is how far the variant items must move in total. For example, A -10 and B 40
            // (total 30) with a remainder of 70 give diff -40, so each item rises by 20 to give 10
            // and 60.
            var diff = variantTotal - budgetedAmount;
            foreach (var lineitem in lineItems)
            {
                // The per-item share is rounded first. For example, diff 10 over 3 items removes
                // 3.33 each (9.99 in total), and the remaining 0.01 is settled on the last item.
                lineitem.Amount = Math.Round(lineitem.Amount - Math.Round(diff / count, 2), 2);
            }

            RoundLastVariantLineItem(lineItems, budgetedAmount);
        }

        /// <summary>
        /// Adds the rounding residue to the last variant item, so the variant amounts sum exactly
        /// to the budget remainder.
        /// </summary>
        private static void RoundLastVariantLineItem(IEnumerable<BaseLineItem> lineItems, decimal budgetAmount)
        {
            lineItems.Last().Amount += Math.Round((budgetAmount - lineItems.Sum(lineitem => lineitem.Amount)), 2);
        }

        private Result SetActiveBudgetBillingPlans()
        {
            var result = Result.Success;
            // The bill type and date are parameters. The account keys are joined into the IN list,
            // which Invoke only builds when the batch is not empty.
            DBParameterCollection dbParams = new DBParameterCollection
            {
                new DBParameter("@BillTypeKey", Context.ClonedBillRun.BillType.BillTypeKey, DbType.Int32),
                new DBParameter("@BillToDate", Context.ClonedBillRun.BillingPeriodToDate, DbType.DateTime)
            };

            //set initiated plans to active
            var sql = string.Format("update Billing.BudgetBillingPlan set Status='A' where Status='I' and PlanStartDate <= @BillToDate " + 
                "and BillTypeKey=@BillTypeKey and AccountKey in ({0})"
            , string.Join(",", ValidBBAccountsInCurrentBatch.Select(account => account.AccountKey)));
            // Sets initiated ('I') plans for this bill type to active ('A') when they start on or
            // before the billing period end date. This has to happen before the details are
            // loaded, so that those plans count as active.
            return DataServices.ExecSQLNonSelect(Context.User.GetProvider(), sql, dbParams);
        }

        /// <summary>
        /// Creates a Close settlement schedule for each active plan whose next settlement date has
        /// been reached. The new settlement key is stored on the bill for that plan's bill type.
        /// </summary>
        private Result ScheduleSettlements()
        {
            var result = Result.Success;
            // A single list is used so the deferred filter is not evaluated again for each loop.
            var accountBatch = ValidBBAccountsInCurrentBatch.ToList(); // caching to avoid multiple read

            foreach (var account in accountBatch)
            {
                result = Result.Success;
                foreach (var budgetBillingPlan in account.BudgetBillingPlans)
                {
                    try
                    {
                        // Plans that are not active, or whose next settlement date is after the
                        // billing period end, are skipped without error.
                        if (ShouldScheduleSettlement(budgetBillingPlan))
                        {
                            var settlement = ServerApplication.NewComponent<ISettlement>(Context.ClonedBillRun.UserInfo);
                            var currentBill = account.Bills.Where(bill => bill.BillType.BillTypeKey == budgetBillingPlan.BillTypeKey).FirstOrDefault();
                            // If no bill matches the plan's bill type, the conversion or the date
                            // read throws, and the catch records this as a failure.
                            var bill = ConvertBillToIBill(currentBill);
                            settlement.SettlementDate = currentBill.BillToDate.Date;
                            result += settlement.SetSchedule(
                                budgetBillingPlan.PlanKey,
                                budgetBillingPlan.PlanSetupInfo.SettleOnLastBill,
                                bill,
                                SettlementType.Close);
                            if (result.IsSuccess && currentBill != null)
                            {
                                currentBill.SettlementKey = settlement.SettlementKey;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        result += new Result(-1, ResultSeverity.Error, ex);
                    }
                    
                    if (result.HasFailed)
                    {
                        // The message adds the account and plan to the failure. The account is
                        // marked failed, and its remaining plans are skipped.
                        result += new Result(this, 2519999, ResultSeverity.Error, $"Failed to schedule settlement for Account:{account.AccountKey} " + $"BudgetBillingPlan:{budgetBillingPlan.PlanKey}");
                        Accounts.AddFailedAccount(account, result, Context.ClonedBillRun);
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the IBill passed to SetSchedule. Its line items come from the bill's line items.
        /// </summary>
        private IBill ConvertBillToIBill(Bill currentBill)
        {
            var budgetedBillSettle = Convert.ChangeType(currentBill, typeof(IBill)) as IBill;
            foreach (var lineItem in currentBill.LineItemList)
            {
                ILineItem settledLineItem = Convert.ChangeType(lineItem, typeof(ILineItem)) as ILineItem;

                // Only budgeted variant items are switched to the settlement line item setup key.
                // All other items keep their own setup.
                if (lineItem.IncludedInBudgetedAmount && lineItem.IsVariant)
                {
                    ILineItemSetup lineItemSetup;
                    // Looks up the bill type's loaded setup for this item, and Assert is called on
                    // the lookup result.
                    currentBill.BillType.LoadedLineItemSetups.TryGetValue(lineItem.LineItemSetupKey, Context.ClonedBillRun.UserInfo, out lineItemSetup).Assert();
                    settledLineItem.LineItemSetup.LineItemSetupKey = lineItemSetup.SettlementLineItemSetup.LineItemSetupKey;
                }

                budgetedBillSettle.LineItems.Add(settledLineItem);
            }

            return budgetedBillSettle;
        }

        /// <summary>
        /// Loads the settlement schedules for the whole batch in one call, then processes each
        /// plan's schedules against the bill of the plan's bill type.
        /// </summary>
        private Result ProcessScheduledSettlements()
        {
            var result = Result.Success;
            var accountBatch = ValidBBAccountsInCurrentBatch.ToList();
            if (accountBatch.Count() > 0)
            {
                result += Accounts.LoadSettlementSchedules(Context.ClonedBillRun);

                // When no schedules are found, nothing is processed and the load result is
                // returned.
                if (result.IsSuccess && !result.IsNoDataFound)
                {
                    foreach (Account account in accountBatch)
                    {
                        result = Result.Success;

                        foreach (BudgetBillingPlan budgetBillingPlan in account.BudgetBillingPlans)
                        {
                            try
                            {
                                Bill currentBill = account.Bills.FirstOrDefault(bill => bill.BillType.BillTypeKey == budgetBillingPlan.BillTypeKey);

                                // Plans without a bill of their type in this run are skipped.
                                if (currentBill != null)
                                {
                                    result += budgetBillingPlan.SettlementSchedules.Process(currentBill);
                                }
                            }
                            catch (Exception ex)
                            {
                                result += new Result(-1, ResultSeverity.Error, ex);
                            }
                            if (result.HasFailed)
                            {
                                // On failure, error 2519969 naming the account and bill type is
                                // added, the account is marked failed, and its remaining plans are
                                // skipped.
                                result += new Result(2519969, ResultSeverity.Error, $"Error processing Settlement Schedule for Account:{account.AccountKey} " +
                                    $"BillType:{budgetBillingPlan.BillTypeKey}");
                                Accounts.AddFailedAccount(account, result, Context.ClonedBillRun);
                                //exit on error
                                break;
                            }
                        }
                    }                    
                }
            }

            return result;
        }

        /// <summary>
        /// Cancels plans that have ended and have no future settlements. An account is unenrolled
        /// from budget billing only when every one of its plans qualifies.
        /// </summary>
        private Result ProcessCancelPlanAction()
        {
            var result = Result.Success;
            var unEnroll = false;
            var accountBatch = ValidBBAccountsInCurrentBatch.ToList();

            foreach (var account in accountBatch)
            {
                result = Result.Success;
                // Reset for each account. An account with no plans never enters the loop, so it is
                // never unenrolled.
                unEnroll = false;

                foreach (var budgetBillingPlan in account.BudgetBillingPlans)
                {
                    // unEnroll is overwritten on every pass. Its value depends only on the
                    // account's plan list, so it comes out the same for each plan.
                    if (ShouldCancelPlan(budgetBillingPlan, account, out unEnroll))
                    {
                        result += account.BudgetBillingPlans.CancelPlan(budgetBillingPlan.BillTypeKey);
                    }
                    if (result.HasFailed)
                    {
                        break;
                    }
                }
                // Unenrollment runs only when every cancellation for the account succeeded.
                if (result.IsSuccess)
                {
                    if (unEnroll)
                    {
                        // The builder service is set before unenrolling, as
                        // UnEnrollFromBudgetBilling uses the account's BuilderService.
                        account.BuilderService = Accounts.SqlBuilderService;
                        result += account.UnEnrollFromBudgetBilling();
                    }
                }
                if (result.HasFailed)
                {
                    Accounts.AddFailedAccount(account, result, Context.ClonedBillRun);
                }
            }

            return result;
        }

        /// <summary>
        /// A plan has ended when its EndDate differs from NullDefault.DateTimeDefault. It can be
        /// cancelled only when it has ended and has no future settlement schedules.
        /// </summary>
        private bool ShouldCancelPlan(BudgetBillingPlan budgetBillingPlan, Account account, out bool unEnroll)
        {
            var planCanBeCancelled = budgetBillingPlan.EndDate != NullDefault.DateTimeDefault &&
                                      !budgetBillingPlan.SettlementSchedules.HasFutureSettlementSchedules;
            var effectivePlans = account.BudgetBillingPlans.Where(plan => plan.EndDate != NullDefault.DateTimeDefault);
            // For example, with P1 ended and no future schedules and P2 not ended, the counts
            // differ (2 against 1). P1 is cancelled and unEnroll stays false.
            unEnroll = effectivePlans != null &&
                       account.BudgetBillingPlans.Count == effectivePlans.Count() &&
                       effectivePlans.Count(plan => plan.SettlementSchedules.HasFutureSettlementSchedules)== 0;
            return planCanBeCancelled;
        }

        /// <summary>
        /// Fetches plan rows for the whole batch in one call, then builds each account's plan list
        /// from the rows whose AccountKey matches.
        /// </summary>
        private Result LoadBudgetBillingPlanDetails()
        {
            var result = Result.Success;
            DataSet budgetBillingDs;

            result += Context.AccountManager.GetBudgetBillingPlanDetails(Context.ClonedBillRun, this.ValidBBAccountsInCurrentBatch, out budgetBillingDs);

            if (result.IsSuccess)
            {
                if (budgetBillingDs.HasRows())
                {
                    foreach (var account in this.ValidBBAccountsInCurrentBatch)
                    {
                        result = Result.Success;
                        try
                        {
                            var planList = new BudgetBillingPlanList(account);
                            planList.BuilderService = Accounts.SqlBuilderService;
                            planList.BillRun = Context.ClonedBillRun;
                            // The same DefaultView is reused for every account, and its RowFilter
                            // is replaced on each pass.
                            var table = budgetBillingDs.Tables[0].DefaultView;
                            table.RowFilter = $"AccountKey='{account.AccountKey}'";
                            if (table.Count > 0)
                            {
                                foreach (DataRowView planRow in table)
                                {
                                    planList.AddPlan(planRow.Row);
                                }
                                // Accounts with no plan rows keep their existing plans, because
                                // SetBudgetBillingPlans is not called for them.
                                account.SetBudgetBillingPlans(planList);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one account is recorded and marks that account failed.
                            // The loop then continues with the next account.
                            result += new Result(2519970, ResultSeverity.Error,
                                            $"Error initializing budget billing plan details for Account:{account.AccountKey}",
                                            ex);
                            Accounts.AddFailedAccount(account, result, Context.ClonedBillRun);
                        }
                    }
                }
            }
            else
            {
                // If the batch fetch fails, its result is replaced by this single error.
                result = new Result(2520993, ResultSeverity.Error, "Failed to load budget billing plans for the batch of accounts.");
            }

            return result;
        }

        /// <summary>
        /// TimeSpan.Days truncates toward zero, so a next settlement date less than a full day
        /// after the billing period end still gives 0 and counts as due.
        /// </summary>
        private bool ShouldScheduleSettlement(BudgetBillingPlan budgetBillingPlan)
        {
            return budgetBillingPlan.Status == BudgetBillingPlanStatus.Active
                   &&
                   (Context.ClonedBillRun.BillingPeriodToDate.Subtract(budgetBillingPlan.NextSettlementDate).Days >= 0);
        }

        /// <summary>
        /// Called between steps so that a halt request stops the remaining steps even when every
        /// step so far has succeeded.
        /// </summary>
        private bool CanContinue(Result result)
        {
            return result.IsSuccess && !IsHalting;
        }
    }
}
