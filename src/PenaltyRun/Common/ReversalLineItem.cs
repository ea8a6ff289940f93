/*
 * Turns one row of a penalty-reversal query into a line item that can take back the penalty and
 * interest a run charged to it. The constructor maps the row. Calculate then works out negative
 * adjustment charges from the stored balances and, when either payment amount is below
 * NullDefault.IntDefault, loads the payment and credit-adjustment transactions applied to the
 * line. Save must follow Calculate on the same object: it inserts those charges, unapplies the
 * loaded transactions, then restores the penalty date and checks the paid flag. Each step reads
 * the run date, keys and waive-all setting from the cloned penalty in the account's context.
 */
using System;
using System.Data;
using System.Linq;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Billing.BatchProcesses.PenaltyRun;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    /// <summary>
    /// Each instance owns its reversal charges and the two transaction collections. Calculate fills
    /// them and Save consumes them, so both calls must be made on the same object.
    /// </summary>
    public class ReversalLineItem : LineItemBase
    {

        #region Private variables

        /// <summary>
        /// Created once in the constructor and never replaced. CreateLineItemReversal adds at most
        /// two entries: one for penalty and one for interest.
        /// </summary>
        private readonly ReversalPenaltyChargeList _reversalPenaltyCharges;
        /// <summary>
        /// Filled by CheckAppliedAccountAdjustments during Calculate and walked by
        /// ReverseAppliedCreditAdjustments during Save. It stays empty when neither payment amount
        /// meets the condition tested in Calculate.
        /// </summary>
        private IAccountTransactionCollection _appliedAdjustmentTransactions;
        /// <summary>
        /// Filled by CheckAppliedPayments during Calculate and walked by ReverseAppliedPayments
        /// during Save, under the same payment-amount condition.
        /// </summary>
        private IAccountTransactionCollection _appliedPaymentTransactions;

        /// <summary>
        /// NullDefault.DecimalDefault marks "not yet computed" for the lazy getters below. A total
        /// that happens to equal that value is recomputed on every read.
        /// </summary>
        private decimal _reversalAmount = NullDefault.DecimalDefault;
        private decimal _reversalPaymentAmount = NullDefault.DecimalDefault;

        #endregion

        #region Public Properties

        public ReversalPenaltyChargeList ReversalPenaltyCharges
        {
            get { return _reversalPenaltyCharges; }
        }

        /// <summary>
        /// Recomputed on every read from the mapped amounts and the cloned penalty's waive-all
        /// flag. A negative value is what CreateLineItemReversal turns into a charge.
        /// </summary>
        public decimal PenaltyAdjustmentAmount
        {
            get { return CalculateAdjustmentAmount (LineItemPenaltyBalance, PenaltyChargeAmount, PenaltyPaymentAmount); }
        }

        public decimal InterestAdjustmentAmount
        {
            get { return CalculateAdjustmentAmount (LineItemInterestBalance, InterestChargeAmount, InterestPaymentAmount); }
        }

        //The LineItems Penalty balance at the time of reversal run.
        public decimal LineItemPenaltyBalance { get; set; }
        //The LineItems Interest balance at the time of reversal run.
        public decimal LineItemInterestBalance { get; set; }

        public decimal PenaltyChargeAmount { get; set; }
        public decimal PenaltyPaymentAmount { get; set; }
        public decimal InterestChargeAmount { get; set; }
        public decimal InterestPaymentAmount { get; set; }

        /// <summary>
        /// Sums the TransactionAmount of the reversal charges, so it only means something after
        /// Calculate has filled them. Read earlier, the empty sum equals the sentinel, so the next
        /// read computes it again.
        /// </summary>
        public decimal ReversalAmount
        {
            get
            {
                if (_reversalAmount == NullDefault.DecimalDefault)
                {
                    CalculateReversalAmount();
                }
                return _reversalAmount;
            }
        }

        /// <summary>
        /// Total Amount of the loaded payment and adjustment transactions. Once it differs from the
        /// sentinel it is never refreshed, so read it after Calculate.
        /// </summary>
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

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// The row must hold every column MapValues reads. A missing column, or a value that fails
        /// Convert or Enum.Parse, throws out of the constructor; ReversalLineItemList.Load catches
        /// that.
        /// </summary>
        public ReversalLineItem(DataRow dataRow, Bill bill)
            : base(bill)
        {
            _reversalPenaltyCharges = new ReversalPenaltyChargeList();

            // Both collections start empty here, so Save can iterate them even when Calculate
            // skips loading them.
            _appliedAdjustmentTransactions = ServerApplication.NewComponent<IAccountTransactionCollection>();
            _appliedPaymentTransactions = ServerApplication.NewComponent<IAccountTransactionCollection>();

            MapValues(dataRow);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Calculates the reversal amount / charges.
        /// </summary>
        public override Result Calculate()
        {
            Result result = Result.Success;

            result += CreateLineItemReversal();
            if (result.IsSuccess)
            {
                // Applied payments and credits are looked up only when at least one payment amount
                // is below NullDefault.IntDefault. Save tests the same condition, so the
                // collections it walks are the ones loaded here.
                if (PenaltyPaymentAmount < NullDefault.IntDefault || InterestPaymentAmount < NullDefault.IntDefault)
                {
                    result += CheckAppliedPayments();
                    if (result.IsSuccess)
                    {
                        // Credit adjustments are searched only after the payment lookup has
                        // succeeded.
                        result += CheckAppliedAccountAdjustments();
                    }
                }
            }
            else
            {
                result += new Result(this, 1810018, ResultSeverity.Error, "Unable to create line item reversal in ReversePenalty().");
            }

            return result;
        }

        /// <summary>
        /// Saves the reversal, payment and adjustment reversal.
        /// </summary>
        public override Result Save()
        {
            Result result = Result.Success;

            // Charges are inserted first. If any insert fails, this line gets no payment, credit,
            // date or paid-flag change.
            result += _reversalPenaltyCharges.SaveReverseTransactions(this.Bill.Account.Context.ClonedPenalty);

            if (result.IsSuccess)
            {
                if (PenaltyPaymentAmount < NullDefault.IntDefault || InterestPaymentAmount < NullDefault.IntDefault)
                {
                    result += ReverseAppliedPayments();
                    if (result.IsSuccess)
                    {
                        result += ReverseAppliedCreditAdjustments();
                    }
                }
                if (result.IsSuccess)
                {
                    // The penalty date and penalized flag are put back as they were before the
                    // reversed run; the paid flag is checked again last, because the charges and
                    // payments on the line have just changed.
                    result += UpdatePenaltyDate();
                    if (result.IsSuccess)
                        result += ValidateLineItemPaidStatus();
                }
            }
            else
            {
                result += new Result(this, 1810018, ResultSeverity.Error, "Error occurred in SaveReversedPenalties()." + result.Description);
            }

            return result;
        }

        private Result ValidateLineItemPaidStatus()
        {
            return LineItemProxy.ValidatePaidStatusFlag();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// IsFullyPenalized is always reset to false, whatever the row holds. Each of the two
        /// indicator columns must parse as a name or a numeric value of its enum.
        /// </summary>
        private void MapValues(DataRow row)
        {
            LineItemKey = Converter.CastToLong(row["LineItemKey"]);
            PenaltyDate = Convert.ToDateTime(row["PenaltyDate"]);
            PenaltyChargeAmount = Convert.ToDecimal(row["PenaltyChargeAmount"]);
            PenaltyPaymentAmount = Convert.ToDecimal(row["PenaltyPaymentAmount"]);

            InterestChargeAmount = Convert.ToDecimal(row["InterestChargeAmount"]);
            InterestPaymentAmount = Convert.ToDecimal(row["InterestPaymentAmount"]);

            LineItemPenaltyBalance = Convert.ToDecimal(row["LineItemPenaltyBalance"]);
            LineItemInterestBalance = Convert.ToDecimal(row["LineItemInterestBalance"]);

            IsPaidStat = Converter.StringToBoolean(row["PaidStat"].ToString());
            LineItemSetupTypeIndicator = (LineItemSetupTypeIndicator)Enum.Parse(typeof(LineItemSetupTypeIndicator), row["TYPEINDICATOR"].ToString());
            LineItemSetupOneOffOption = (LineItemSetupOneOffOption)Enum.Parse(typeof(LineItemSetupOneOffOption), row["ONEOFFOPTIONINDICATOR"].ToString());
            IsFullyPenalized = false;
        }

        private Result CreateLineItemReversal()
        {
            Result result = Result.Success;

            // Every reversal charge is dated at the cloned run's date. Each carries the key of the
            // run being reversed, which SaveReverseTransactions writes as SourceKey.
            DateTime runDate = Bill.Account.Context.ClonedPenalty.RunDate;
            int penaltyKey = Bill.Account.Context.ClonedPenalty.ReversalOfRun.PenaltyKey;

            // Only a negative adjustment produces a charge; zero or positive adds no penalty
            // entry. TransactionType is set to Charge, overriding the Adjustment default of
            // ReversalPenaltyCharge.
            if (PenaltyAdjustmentAmount < 0)
            {
                ReversalPenaltyCharge reversalPenaltyCharge = new ReversalPenaltyCharge(this);
                reversalPenaltyCharge.TransactionDate = runDate;
                reversalPenaltyCharge.PenaltyKey = penaltyKey;
                reversalPenaltyCharge.TransactionType = TransactionType.Charge;
                reversalPenaltyCharge.TransactionAmount = PenaltyAdjustmentAmount;
                reversalPenaltyCharge.TransactionDesignator = TransactionDesignator.PenaltyCharge;
                reversalPenaltyCharge.AdjustmentKey = AssignAdjustmentKey(); 
                _reversalPenaltyCharges.Add(reversalPenaltyCharge);
            }

            // Same rule for interest, using InterestAdjustmentAmount and the InterestCharge
            // designator.
            if (InterestAdjustmentAmount < 0)
            {
                ReversalPenaltyCharge reversalInterestCharge = new ReversalPenaltyCharge(this);
                reversalInterestCharge.TransactionDate = runDate;
                reversalInterestCharge.PenaltyKey = penaltyKey;
                reversalInterestCharge.TransactionType = TransactionType.Charge;
                reversalInterestCharge.TransactionAmount = InterestAdjustmentAmount;
                reversalInterestCharge.TransactionDesignator = TransactionDesignator.InterestCharge;
                reversalInterestCharge.AdjustmentKey = AssignAdjustmentKey(); 
                _reversalPenaltyCharges.Add(reversalInterestCharge);
            }

            return result;
        }

        /// <summary>
        /// Returns the negated amount to take back. With waive-all it negates balance minus
        /// payment: balance 30, payment 10 gives -20. Otherwise it takes back the full charge,
        /// unless the balance left after charge and payment is negative; then only the part still
        /// outstanding is taken back. Balance 50, charge 20, payment 0 leaves 30 and returns -20.
        /// Balance 15, charge 20, payment 0 leaves -5 and returns -(20 - 5) = -15.
        /// </summary>
        public decimal CalculateAdjustmentAmount(decimal penaltyBalance, decimal penaltyCharge, decimal penaltyPayment) 
        {
            if (Bill.Account.Context.ClonedPenalty.IsWaiveAll)
            {
                decimal valueToReverse = penaltyBalance - penaltyPayment;

                return -1 * valueToReverse;
            }
            decimal balanceAfterPenalty = (penaltyBalance) - (penaltyCharge + penaltyPayment);
            return -1 * (balanceAfterPenalty < 0 
                ? penaltyCharge + balanceAfterPenalty
                : penaltyCharge);
        }

        /// <summary>
        /// Falls back to key 1 when the cloned penalty has no adjustment. The lookup in
        /// CheckAppliedAccountAdjustments only matches referenced transactions whose adjustment key
        /// is above 1.
        /// </summary>
        private int AssignAdjustmentKey()
        {
            if (Bill.Account.Context.ClonedPenalty.Adjustment == null)
            {
                return 1;
            }

            return Bill.Account.Context.ClonedPenalty.Adjustment.AdjustmentKey;
        }

        /// <summary>
        /// Reverses credit adjustments which have been applied to surcharge
        /// </summary>
        private Result ReverseAppliedCreditAdjustments()
        {
            Result result = Result.Success;
            IAccountTransaction accountTransaction = ServerApplication.NewComponent<IAccountTransaction>();
            // Each applied credit is turned back into an unapplied one. The loop stops at the
            // first failure, and the ones already done stay done.
            foreach (IAccountTransaction appliedTransaction in _appliedAdjustmentTransactions)
            {
                result += appliedTransaction.CreateAccountTransactionsForUnappliedPaymentOrCredit();
                if (result.HasFailed)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Works out the credits which have been applied to Penalty (similar how we work out
        /// the credits applied to interest)
        /// </summary>
        private Result CheckAppliedAccountAdjustments()
        {
            Result result = Result.Success;
            DBParameterCollection parameters = new DBParameterCollection();
            string penaltyRunWhere = FetchAppliedAccountAdjustments();
            // GetPenaltyKeyWhereClause can add its own parameters through the ref collection.
            // @LIKEY is then added to that same collection, which is handed to the filter.
            penaltyRunWhere = penaltyRunWhere + " AND " + Bill.Account.Context.ClonedPenalty.GetPenaltyKeyWhereClause("ACCTTRAN", ref parameters);
            parameters.Add(new DBParameter("@LIKEY", LineItemKey, DbType.Int64));
            DBOperativeCollection dbOperativeCollection = new DBOperativeCollection();
            // The subquery yields transaction numbers; the outer filter loads the full
            // transactions whose TRANNO is in that set.
            dbOperativeCollection.Add(new IDOpFreeForm(" ACCTTRAN.TRANNO IN ( " + penaltyRunWhere + ")", parameters.ToArray()));
            result += _appliedAdjustmentTransactions.Load(dbOperativeCollection);
            return result;
        }

        private static string FetchAppliedAccountAdjustments()
        {
            // Selects transactions on this line item whose referenced transaction has an
            // adjustment key above 1 and the designator and type values written here. The
            // penalty-key clause is appended after this WHERE.
            return "SELECT ACCTTRAN.TRANNO\r\nFROM BILLING.ACCTTRAN ACCTTRAN\r\nINNER JOIN BILLING.ACCTTRAN REFTRAN ON ACCTTRAN.REFTRANNO = REFTRAN.TRANNO\r\nWHERE ACCTTRAN.LineItemKey = @LIKEY AND REFTRAN.ADJUSTMENTKEY > 1 AND REFTRAN.TRANSACTIONDESIGNATOR=1 AND REFTRAN.TRANSACTIONTYPE=2";
        }

        /// <summary>
        /// Retrieves the payment ledgers ( researches for payments which have been applied to this Penalty surcharge)
        /// </summary>
        private Result CheckAppliedPayments()
        {
            Result result = Result.Success;
            DBParameterCollection parameters = new DBParameterCollection();
            
            // Logged once for each line item that meets the payment condition in Calculate.
            ProcessLog.Publish("ReversalLineItem:GetPenaltyPaymentTransactions", "Fetching payment transactions.");

            string penaltyRunWhere = FetchPenaltyPaymentTransactionsQuery();
            penaltyRunWhere = 
                penaltyRunWhere + " AND " + Bill.Account.Context.ClonedPenalty.GetPenaltyKeyWhereClause("AcctTran", ref parameters);
                
            parameters.Add(new DBParameter("@LIKEY", LineItemKey, DbType.Int64));

            DBOperativeCollection dbOperativeCollection = new DBOperativeCollection();
            // Same pattern as the adjustment lookup: the subquery picks transaction numbers and
            // Load fetches the matching transactions.
            dbOperativeCollection.Add(new IDOpFreeForm(" ACCTTRAN.TRANNO IN ( " + penaltyRunWhere + ")", parameters.ToArray()));
            result += _appliedPaymentTransactions.Load(dbOperativeCollection);
            return result;
        }

        /// <summary>
        /// Reverses the ledgers which have been found to apply to Interest.
        /// </summary>
        private Result ReverseAppliedPayments()
        {
            Result result = Result.Success;
            IAccountTransaction accountTransaction = ServerApplication.NewComponent<IAccountTransaction>();
            // Each applied payment is unapplied in turn, stopping at the first failure.
            foreach (IAccountTransaction transaction in _appliedPaymentTransactions)
            {
                result += transaction.CreateAccountTransactionsForUnappliedPaymentOrCredit();

                if (result.HasFailed)
                {
                    break;
                }
            }

            return result;
        }

        private static string FetchPenaltyPaymentTransactionsQuery()
        {
            // Selects this line item's transactions that are tied to a payment whose key is above
            // 1 and whose status is not REVERS, joining through line item, bill and bill type.
            return "SELECT AcctTran.TranNo FROM\r\nBilling.AcctTran AcctTran, \r\nBilling.LineItem LI, \r\nBilling.Bill Bill, \r\nBilling.BillType BT, \r\nBilling.Payment Payment\r\nWHERE AcctTran.LineItemKey = @LIKEY\r\nAND AcctTran.LineItemKey = LI.LineItemKey AND LI.BillKey = Bill.BillKey \r\nAND Bill.BillTypeKey = BT.BillTypeKey\r\nAND Payment.PayKey = AcctTran.PayKey AND Payment.STATUS <> 'REVERS'  \r\nAND Payment.PayKey = AcctTran.PayKey AND Payment.PayKey > 1 AND Payment.STATUS <> 'REVERS' ";
        }

        private void CalculatePaymentAmount()
        {
            // Starts from the sentinel and adds every payment amount, then every adjustment
            // amount. With both collections empty, the total stays equal to the sentinel.
            _reversalPaymentAmount = NullDefault.DecimalDefault;
            foreach (IAccountTransaction accTr in _appliedPaymentTransactions)
            {
                _reversalPaymentAmount += accTr.Amount;
            }
            foreach (IAccountTransaction accTr in _appliedAdjustmentTransactions)
            {
                _reversalPaymentAmount += accTr.Amount;
            }
        }

        private void CalculateReversalAmount()
        {
            if (_reversalPenaltyCharges == null)
            {
                return;
            }
            // Starts from the sentinel and adds each charge amount, so an empty list leaves the
            // value uncomputed for the next read.
            _reversalAmount = NullDefault.DecimalDefault;
            foreach (ReversalPenaltyCharge revPenalty in _reversalPenaltyCharges)
            {
                _reversalAmount += revPenalty.TransactionAmount;
            }
        }

        #endregion
    }
}
