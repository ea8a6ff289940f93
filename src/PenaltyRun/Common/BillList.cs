/*
 * Holds the bills of a penalty run for one account and drives each bill through loading,
 * calculation and saving. Load chooses the reversal loader or the normal loader from the cloned
 * penalty's run type. Each loader builds one Bill from the first data row and hands every row to
 * it as line items. Calculate, SavePenaltyForBills and SaveReverseTransactions walk the bills in
 * list order, fold each result into one cumulative Result, and stop at the first failure.
 */
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using System.Collections.Generic;
using System.Data;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    public class BillList : List<Bill>
    {

        #region Public Methods

        public Result Load(Account account, DataTable newBills)
        {


            var result = Result.Success;

            // Reversal runs go through LoadReversalBill, which skips the penalizable-amount check
            // that LoadBill applies.
            if (account.Context.ClonedPenalty.RunType == PenaltyRunType.ReversePenalties)
                result += LoadReversalBill(account, newBills);
            else
                result += LoadBill(account, newBills);

            return result;
        }

        public Result Calculate()
        {
            var result = Result.Success;
            foreach (var bill in this)
            {
                result += bill.Calculate();

                // The result is cumulative, so once any bill fails, no later bill in the list is
                // calculated.
                if (result.HasFailed)
                    break;
            }
            return result;
        }

        public Result SavePenaltyForBills()
        {
            var result = Result.Success;
            foreach (var bill in this)
            {
                // Projection runs calculate penalties but never persist them; their bills still
                // count as successes.
                if (bill.Account.Context.ClonedPenalty.RunType != PenaltyRunType.ProjectPenalties)
                    result += bill.SavePenalty();

                if (result.HasFailed)
                    break;
            }
            return result;
        }

        public Result SaveReverseTransactions(ref decimal reversalTotal)
        {
            var result = Result.Success;
            foreach (Bill bill in this)
            {
                result += bill.SaveReverseTransactions();

                // A failing bill's ReversalAmount is not added to the total.
                if (!result.IsSuccess)
                    break;

                // Adds to the caller's value without resetting it. For example, a caller passing
                // 10 with bills reversing 5 and 3 gets back 18.
                reversalTotal += bill.ReversalAmount;
            }
            return result;
        }

        #endregion Public Methods

        #region Private Methods

        public Result LoadBill(Account account, DataTable newBills)
        {
            // Rows[0] supplies the bill-level values, so the table needs at least one row.
            var bill = new Bill(newBills.Rows[0], account, account.Context.ClonedPenalty.UserInfo);

            var result = bill.LoadLineItems(newBills.Rows);
            if (result.IsSuccess)
            {
                // The bill is kept only if at least one line item survived loading and
                // CheckCanPenalizeEntireBill passes. Otherwise it is logged and dropped while the
                // result stays a success.
                if (bill.LineItems.Count > 0 && bill.CheckCanPenalizeEntireBill())
                {
                    this.Add(bill);
                }
                else
                {
                    ProcessLog.Publish(this,
                                       string.Format(
                                           "Bill #{0} on Account#{1} did not have a penalizable amount and was not penalized.",
                                           bill.BillKey,
                                           account.AccountNumber));
                }
            }
            return result;
        }

        public Result LoadReversalBill(Account account, DataTable newBills)
        {
            var result = Result.Success;
            var bill = new Bill(newBills.Rows[0], account, account.Context.ClonedPenalty.UserInfo);

            result += bill.LoadLineItems(newBills.Rows);

            // Reversal bills with no loaded line items are dropped silently, without a log entry.
            if (result.IsSuccess && bill.LineItems.Count > 0)
                this.Add(bill);

            return result;
        }
        #endregion Private Methods
    }
}
