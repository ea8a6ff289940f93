/*
 * Plain data holder describing one payment transaction to reverse for a line item.
 * ReversalPenaltyPaymentList copies each property into a matching column of the table it passes to
 * the payment component.
 */
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    public class ReversalPenaltyPayment
    {
        #region  Private Variables

        private readonly ReversalLineItem _reversalLineItem;
        private TransactionDesignator _transactionDesignator = TransactionDesignator.PenaltyCharge;
        private TransactionType _transactionType = TransactionType.Adjustment;

        #endregion

        #region Public Properties

        public ReversalLineItem ReversalLineItem
        {
            get { return _reversalLineItem; }
        }

        public decimal PaymentAmount { get; set; }
        /// <summary>
        /// Payment key. SaveReversePayments loads the payment with it and writes it to the PayKey
        /// column.
        /// </summary>
        public int Payment { get; set; }

        /// <summary>
        /// These keys go to the OneoffChargeKey, AppFeeKey, DebitAdjustmentKey,
        /// DepositDebitAdjustmentKey and DepositChargeKey columns.
        /// </summary>
        public int OneoffCharge { get; set; }
        public int AppFee { get; set; }
        public int DebitAdjustment { get; set; }

        public int DepositDebitAdjustment { get; set; }
        public int DepositCharge { get; set; }

        /// <summary>
        /// Sets the TransactionDesignator to Penalty Class By default.  
        /// The propery should be changed manually only if adjustments
        /// handling has been implemented.
        /// </summary>
        public TransactionDesignator TransactionDesignator
        {
            get { return _transactionDesignator; }
            set { _transactionDesignator = value; }
        }

        public TransactionType TransactionType
        {
            get { return _transactionType; }
            set { _transactionType = value; }
        }


        /// <summary>
        /// Double, to match the System.Double TransactionAmount column.
        /// </summary>
        public double TransactionAmount { get; set; }
        public long TransactionNumber { get; set; }
        public long RefTransactionNumber { get; set; }
        public string TableType { get; set; }

        #endregion

        #region Constructors

        public ReversalPenaltyPayment(ReversalLineItem reversalLineItem)
        {
            _reversalLineItem = reversalLineItem;
        }

        #endregion

    }
}
