/*
 * Models one bill of a penalty run account. Its keys come from a line item row, and its line items
 * are a reversal list or a regular list depending on the run type. Its penalty, interest, balance
 * and reversal figures are all derived from those line items. Bill type and penalty table lookups
 * go through the static cache on PenaltyContext. Calculate applies the line item rules and then
 * the bill type minimum and maximum; the save methods write through the line item list; and
 * CreateAccountActivity queues an insert on the account list's builder service, to be run later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Billing.BillingCommon;
using Welririx.Core.Data.StmtHandler.SqlBuilder;

using Welririx.Core.BatchManager.Generation;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    /// <summary>
    /// Summary description for Bill.
    /// </summary>
    public class Bill
    {
        #region Fields

        private int _billKey = NullDefault.IntDefault;
        private int _billTypeKey;
        private readonly Account _account;
        private readonly LineItemBaseList _lineItems;
        private readonly IAccessUser _accessUser;
        private decimal _penaltyAmount = NullDefault.DecimalDefault;
        private decimal _interestAmount = NullDefault.DecimalDefault;
        private decimal _paymentAmount = NullDefault.DecimalDefault;
        private int _penaltyLineItemSetupKey = NullDefault.IntDefault;
        /// <summary>
        /// ReversalAmount and ReversalPaymentAmount read the sentinel default as "not yet
        /// calculated".
        /// </summary>
        private decimal _reversalAmount = NullDefault.DecimalDefault;
        private decimal _reversalPaymentAmount = NullDefault.DecimalDefault;
        #endregion

        #region Properties

        /// <summary>
        /// The bill type is looked up in the cache on every read, and the lookup result is passed
        /// to Result.Assert.
        /// </summary>
        public IBillType BillType { get { return GetBillTypeProxy(); } }
        public Account Account { get { return _account; } }
        public LineItemBaseList LineItems { get { return _lineItems; } }
        public IAccessUser AccessUser { get { return _accessUser; } }
        public int BillKey { get { return _billKey; } set { _billKey = value; } }
        /// <summary>
        /// Recomputed from the line items on every read. If LineItems were null, the last stored
        /// value would be returned, which starts as the sentinel.
        /// </summary>
        public decimal PenaltyAmount
        {
            get
            {
                CalculatePenaltyAmount();
                return _penaltyAmount;
            }
        }
        public decimal InterestAmount
        {
            get
            {
                CalculateInterestAmount();
                return _interestAmount;
            }
        }
        public decimal PaymentAmount
        {
            get { return _paymentAmount; }
            set { _paymentAmount = value; }
        }
        public int PenaltyLineItemSetupKey
        {
            get { return _penaltyLineItemSetupKey; }
            set { _penaltyLineItemSetupKey = value; }
        }

        public decimal BillPenalty { get { return InterestAmount + PenaltyAmount; } }
        public decimal ReversalAmount
        {
            get
            {
                // Computed on the first read and cached after that, so later changes to the line
                // items are not picked up.
                if (_reversalAmount == NullDefault.DecimalDefault)
                {
                    CalculateReversalAmount();
                }
                return _reversalAmount;
            }
        }
        public decimal ReversalPaymentAmount
        {
            get
            {
                if (_reversalPaymentAmount == NullDefault.DecimalDefault)
                {
                    CalculatePaymentAmount();
                }
                return _reversalPaymentAmount;
            }
        }
        public decimal BillBalance
        {
            get
            {
                if (this.LineItems == null)
                {
                    return 0;
                }
                // Sums principal and penalty charges and payments across all line items; an empty
                // list gives 0. CheckCanPenalizeEntireBill tests this value for 0 or less.
                return this.LineItems.Sum(x => x.PrincipalCharge + x.PrincipalPayment + x.PenaltyCharge + x.PenaltyPayment);
            }
        }
        #endregion

        #region Ctor

        /// <summary>
        /// account must not be null, because its context's run type is read here. Reversal runs get
        /// a ReversalLineItemList, and every other run type gets a LineItemList.
        /// </summary>
        public Bill(DataRow dataRow, Account account, IAccessUser accessUser)
        {
            MapValues(dataRow);

            _account = account;
            _accessUser = accessUser;
            switch (account.Context.ClonedPenalty.RunType)
            {
                case PenaltyRunType.Reversal:
                    _lineItems = new ReversalLineItemList();
                    break;
                default:
                    _lineItems = new LineItemList();
                    break;
            }
        }

        #endregion

        #region Methods

        public Result LoadLineItems(DataRowCollection lineItems)
        {
            return LineItems.Load(lineItems, this);
        }

        /// <summary>
        /// A minimum of 0 turns the check off. With a minimum of 5.00, an amount of 4.99 fails and
        /// 5.00 passes.
        /// </summary>
        public bool CheckMinChargeAmount(decimal lineItemAmount)
        {
            decimal minChargeAmount = BillType.MinChargeAmount;
            return minChargeAmount == 0 || lineItemAmount >= minChargeAmount;
        }

        public bool CheckCanPenalizeEntireBill()
        {
            // Starts as true only when the bill has line items. It turns false only when three
            // things hold: the bill balance is 0 or less, the bill type penalizes the entire bill,
            // and the account's past due balance for this bill type at the run date is also 0 or
            // less.
            bool isBillCanBePenalizedAsWhole = LineItems.Count > 0;
            if (BillBalance <= 0 && BillType.IsPenalizeEntireBill)
            {
                AccountBalance balObject = new AccountBalance(this.Account.Context.ClonedPenalty.UserInfo, this.Account.Context.ClonedPenalty.RunDate);

                if (balObject.GetPastDueBalance(_account.AccountKey, _billTypeKey) <= 0)
                {
                    isBillCanBePenalizedAsWhole = false;
                }
            }

            return isBillCanBePenalizedAsWhole;
        }

        public Result Calculate()
        {
            Result result = Result.Success;

            result += LineItems.Calculate();

            // Reversal runs skip the bill type minimum and maximum. So does any run whose line
            // item calculation failed.
            if (result.IsSuccess && Account.Context.ClonedPenalty.RunType != PenaltyRunType.Reversal)
            {
                result += CheckForBillTypeMinMax();
            }

            return result;
        }

        /// <summary>
        /// Finds the penalty tables for this code at the run date and uses the last one in the
        /// collection. A missing or empty collection throws ResultException 1810015, while a failed
        /// cache lookup returns null instead.
        /// </summary>
        public IPenaltyTable GetPenaltyTableProxyCache(int penaltyCodeKey, DateTime runDate)
        {
            IPenaltyTable penaltyTable = null;
            Result result = Result.Success;
            IPenaltyTableCollection penaltyTableCollection;
            result += PenaltyContext.CacheManager.GetPenaltyTablesProxyCache(runDate).TryGetValue(penaltyCodeKey, out penaltyTableCollection);
            if (result.IsSuccess)
            {
                if (penaltyTableCollection != null && penaltyTableCollection.Count > 0)
                {
                    penaltyTable = penaltyTableCollection[penaltyTableCollection.Count - 1] as IPenaltyTable;
                }
                else
                {
                    throw new ResultException(new Result(this, 1810015, ResultSeverity.Error, "No Effective Penalty Table was found in GetPenaltyTableProxyCache()."));
                }
            }
            return penaltyTable;
        }

        public Result SavePenalty()
        {
            Result result = Result.Success;

            // Each amount read here is recalculated from the line items, and a bill whose total is
            // 0 writes nothing.
            if ((PenaltyAmount + InterestAmount) > 0)
            {
                result += _lineItems.Save();
            }

            return result;
        }

        public Result SaveReverseTransactions()
        {
            Result result = Result.Success;
            // Reversals are saved without any check on the amount.
            result += _lineItems.Save();

            return result;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// All three columns must be present in the row. BillTypeKey drives the bill type lookup,
        /// and PenaltyLineItemSetupKey decides whether CreateAccountActivity queues an insert.
        /// </summary>
        private void MapValues(DataRow row)
        {
            _billTypeKey = Converter.CastToInt(row["BillTypeKey"]);
            BillKey = Converter.CastToInt(row["BillKey"]);
            PenaltyLineItemSetupKey = Converter.CastToInt(row["PenaltyLineItemSetupKey"]);
        }

        private Result CheckForBillTypeMinMax()
        {
            Result result = Result.Success;

            // Runs only when the bill type sets a minimum or a maximum. Line items are handled in
            // order until one reports the bill as handled, and the remaining line items are then
            // left alone.
            if (BillType.BillMinimum != NullDefault.DecimalDefault || BillType.BillMaximum != NullDefault.DecimalDefault)
            {
                bool handledAndExit = NullDefault.BoolDefault;

                foreach (LineItem li in LineItems)
                {
                    result += li.CalculateBillTypeMinMax(ref handledAndExit);
                    if (handledAndExit)
                    {
                        break;
                    }
                }
            }

            return result;
        }

        private IBillType GetBillTypeProxy()
        {
            Result result = Result.Success;
            IBillType billType = null;
            result += PenaltyContext.CacheManager.BillTypeProxyCache.TryGetValue(_billTypeKey, out billType);
            result.Assert();
            return billType;
        }

        private void CalculatePenaltyAmount()
        {
            if (this.LineItems == null)
            {
                return;
            }

            _penaltyAmount = this.LineItems.CalculatePenaltyAmount();
        }

        private void CalculateInterestAmount()
        {
            if (this.LineItems == null)
            {
                return;
            }

            _interestAmount = this.LineItems.CalculateInterestAmount();
        }

        public Result CreateAccountActivity()
        {
            // Only setup keys above 1 get an activity row. Any other value is logged and skipped,
            // and the method returns success in both cases.
            if (this.PenaltyLineItemSetupKey > 1)
            {
                // If the service already holds an insert builder for IAccountActivity, that
                // builder is reused, so the failure handler is attached only once, when the
                // builder is first created.
                ITableInfoSqlBuilder builder = Account.Context.Accounts.BuilderService.GetCreateBuilderFor<IAccountActivity>();
                if (builder == null)
                {
                    builder = Account.Context.Accounts.BuilderService.CreateInsertBuilderFor<IAccountActivity>();
                    builder.AfterExecution += (source, args) =>
                    {
                        // Failures arrive per associated Bill after ExecuteSqlBuilders runs the
                        // insert. Any code other than 6011 is logged and its account is marked
                        // failed, which puts that account into the undo step that follows.
                        IEnumerable<AssociatedObjectResult<Bill>> failures = args.GetResultFailures<Bill>();
                        foreach (AssociatedObjectResult<Bill> failure in failures)
                        {
                            if (failure.FailedResult.Code != 6011)
                            {
                                ProcessLog.Publish((object)ProcessLog.BillRunLog, "Unable to create PenaltyDetail for " + failure.AssociatedObject.Account.AccountNumber + " due to an update/insert failure");
                                Account.Context.Accounts.AddFailedAccount(failure.AssociatedObject.Account, failure.FailedResult);
                            }
                        }
                    };
                }

                // Associating the row with this bill is what lets the handler above map a failed
                // row back to its account. Every key column except the account, penalty and setup
                // keys is given the value 1.
                builder.AssociateWith(this)
                    .SetValueFor("ACCOUNTKEY", _account.AccountKey, typeof(int))
                    .SetValueFor("ACCOUNTSERVICEKEY", 1, typeof(int))
                    .SetValueFor("ADJUSTMENTKEY", 1, typeof(int))
                    .SetValueFor("ONEOFFCHARGEKEY", 1, typeof(int))
                    .SetValueFor("PAYMENTKEY", 1, typeof(int))
                    .SetValueFor("PENALTYKEY", _account.Context.ClonedPenalty.PenaltyKey, typeof(int))
                    .SetValueFor("DEPOSITCHARGEKEY", 1, typeof(int))
                    .SetValueFor("DEPOSITADJUSTMENTKEY", 1, typeof(int))
                    .SetValueFor("APPFEEKEY", 1, typeof(int))
                    .SetValueFor("REFUNDKEY", 1, typeof(int))
                    .SetValueFor("LINEITEMSETUPKEY", this.PenaltyLineItemSetupKey, typeof(int))
                    .SetValueFor("BILLKEY", 1, typeof(int)) // There is a unique constraint on the lineitemsetupkey and billkey columns (use a dummy value until the trigger assigns the true billkey value)
                    .SetValueFor("LINEITEMKEY", 1, typeof(long)) // this could be before the trigger would do it so we need to be able to distinguish two records for insert
                    .SetValueFor("ADDBY", _account.Context.ClonedPenalty.UserInfo.UserName, typeof(string));
            }
            else
            {
                ProcessLog.Publish(this, "No Penalty Line Item Setup Key found, so Account Activity record not saved for line item setup " + this.PenaltyLineItemSetupKey + " on Bill " + BillKey);
            }

            return Result.Success;
        }

        private void CalculateReversalAmount()
        {
            if (_lineItems == null)
            {
                return;
            }

            _reversalAmount = NullDefault.DecimalDefault;

            // The foreach casts each item to ReversalLineItem, so this works only with the
            // ReversalLineItemList used in Reversal runs. The sum starts from the sentinel value.
            foreach (ReversalLineItem lineItem in _lineItems)
            {
                _reversalAmount += lineItem.ReversalAmount;
            }
        }
        private void CalculatePaymentAmount()
        {
            if (this.LineItems == null)
            {
                return;
            }

            // As with the reversal amount, each item is read as a ReversalLineItem, so the list
            // must hold only those.
            _reversalPaymentAmount = this.LineItems.Sum(x => (x as ReversalLineItem).ReversalPaymentAmount);
        }

        #endregion
    }
}
