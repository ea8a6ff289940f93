/*
 * Represents one reversing transaction for a line item and writes it to Billing.AcctTran.
 * ReversalLineItem creates it and sets its date, run key, type, designator, amount and adjustment
 * key. ReversalPenaltyChargeList then calls SaveReverseTransactions on each one. The insert takes
 * the account and line item keys from the owning line item, and the user details from the cloned
 * penalty passed in.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    public class ReversalPenaltyCharge
    {
        #region  Private Variables

        private readonly ReversalLineItem _reversalLineItem;
        /// <summary>
        /// Defaults used when a caller sets nothing. ReversalLineItem replaces the type with
        /// Charge, and the adjustment key 1 matches the fallback in AssignAdjustmentKey.
        /// </summary>
        private TransactionDesignator _transactionDesignator = TransactionDesignator.PenaltyCharge;
        private TransactionType _transactionType = TransactionType.Adjustment;
        private int _adjustmentKey = 1;

        #endregion

        #region Public Properties

        public ReversalLineItem ReversalLineItem
        {
            get { return _reversalLineItem; }
        }

        /// <summary>
        /// Key of the run being reversed. It is saved as SourceKey, while the PenaltyKey column
        /// gets the cloned penalty's own key.
        /// </summary>
        public int PenaltyKey { get; set; }
        public decimal TransactionAmount { get; set; }
        public DateTime TransactionDate { get; set; }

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

        public int AdjustmentKey
        {
            get { return _adjustmentKey; }
            set { _adjustmentKey = value; }
        }


        #endregion

        #region Constructors

        public ReversalPenaltyCharge(ReversalLineItem reversalLineItem)
        {
            _reversalLineItem = reversalLineItem;
        }
         
        #endregion

        #region Public Methods

        public Result SaveReverseTransactions(IPenalty clonedPenalty)
        {
            Result result = Result.Success;
            StringBuilder query = new StringBuilder();
            // Every value goes in as a parameter. Designator, type and source type are cast to int
            // for their columns.
            DBParameterCollection parameters = new DBParameterCollection
                {
                    new DBParameter("@AccountKey", _reversalLineItem.Bill.Account.AccountKey, DbType.Int32),
                    new DBParameter("@LineItemKey", _reversalLineItem.LineItemKey, DbType.Int64),
                    new DBParameter("@PenaltyKey", clonedPenalty.PenaltyKey, DbType.Int32),
                    new DBParameter("@TranAmount", TransactionAmount, DbType.Decimal),
                    new DBParameter("@TransactionBy", clonedPenalty.UserInfo.Employee.EmployeeID, DbType.String),
                    new DBParameter("@TransactionDate", TransactionDate, DbType.DateTime),
                    new DBParameter("@Designation", (int)TransactionDesignator, DbType.Int32),
                    new DBParameter("@TransactionType", (int)TransactionType, DbType.Int32),
                    new DBParameter("@AdjustmentKey", _adjustmentKey, DbType.Int32),
                    new DBParameter("@AddBy", clonedPenalty.UserInfo.UserName, DbType.String),
                    new DBParameter("@SourceKey", PenaltyKey, DbType.Int32),
                    new DBParameter("@SourceType", (int)SourceType.Penalty, DbType.Int32)
                };
            query.Append(" INSERT INTO Billing.AcctTran ( ");
            // On the OracleNet provider, the TranNo column is included and filled from the
            // billing.zeq_AcctTran sequence. On other providers it is left out. The column list
            // and value list must stay in the same order in both branches.
            if (clonedPenalty.UserInfo.GetProvider().PlatformVendor == PlatformVendor.OracleNet)
            {
                query.Append(" TranNo, ");                
            }
            query.Append(" AccountKey, LineItemKey, PenaltyKey, TranAmt, SourceKey, SourceType, TranBy, TranDate, TransactionDesignator, TransactionType, ADJUSTMENTKEY, AddBy ) ");
            query.Append(" VALUES( ");
            if (clonedPenalty.UserInfo.GetProvider().PlatformVendor == PlatformVendor.OracleNet)
            {
                query.Append("billing.zeq_AcctTran.nextval, ");
            }
            query.Append("@AccountKey, @LineItemKey, @PenaltyKey, @TranAmount, ");
            query.Append("@SourceKey, @SourceType,");
            query.Append("@TransactionBy, @TransactionDate, @Designation, @TransactionType, @AdjustmentKey, @AddBy )");
            
            // Inserts exactly one row per call and returns whatever ExecuteNonSelectQuery reports.
            result += DatabaseOperations.ExecuteNonSelectQuery(query.ToString(), parameters, clonedPenalty.UserInfo);

            return result;
        } 

        #endregion
    }
}
