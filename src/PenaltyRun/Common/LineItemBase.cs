/*
 * Holds the state shared by penalty-run line items: the owning bill, charges and payments, the
 * paid and penalized flags, and a penalty date kept without a time part. Subclasses supply
 * Calculate and Save. UpdatePenaltyDate here writes straight to the database with a parameterized
 * UPDATE, while LineItem overrides it to queue the write into a shared builder instead.
 * LineItemProxy loads the full line item component lazily on first access.
 */
using System;
using System.Data;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    public abstract class LineItemBase
    {
        #region Constructors

        protected LineItemBase(Bill bill)
        {
            _bill = bill;
            IsFullyPenalized = NullDefault.BoolDefault;
            PenaltyDate = NullDefault.DateTimeDefault;
            PrincipalCharge = 0;
            PenaltyCharge = 0;
            PrincipalPayment = 0;
            PenaltyPayment = 0;
        }

        #endregion Constructors

        #region Fields

        private readonly Bill _bill;
        private DateTime _penaltyDate;
        private ILineItem _lineItemProxy;

        #endregion Fields

        #region Properties

        public abstract Result Calculate();
        public abstract Result Save();

        public Bill Bill
        {
            get { return _bill; }
        }

        public DateTime PenaltyDate
        {
            get { return _penaltyDate; }
            // Storing only the date part makes penalty dates compare and persist at day precision.
            set { _penaltyDate = value.Date; }
        }

        public ILineItem LineItemProxy
        {
            get
            {
                // Created and loaded by LineItemKey only on first access, so LineItemKey must be
                // set before the proxy is read.
                if (_lineItemProxy == null)
                {
                    _lineItemProxy = ServerApplication.NewComponent<ILineItem>();
                    _lineItemProxy.LineItemKey = LineItemKey;
                    _lineItemProxy.LoadByKey().Assert();
                }

                return _lineItemProxy;
            }
        }

        public bool IsPaidStat { get; set; }

        public LineItemSetupTypeIndicator LineItemSetupTypeIndicator { get; set; }

        public LineItemSetupOneOffOption LineItemSetupOneOffOption { get; set; }

        public long LineItemKey { get; set; }

        public bool IsFullyPenalized { get; set; }

        public decimal PrincipalCharge { get; set; }

        public decimal PenaltyCharge { get; set; }

        public decimal PrincipalPayment { get; set; }

        public decimal PenaltyPayment { get; set; }

        #endregion Properties

        #region Methods
        /// <summary>
        /// Update LineItem with PenaltyDate
        /// </summary>
        /// <returns></returns>
        public virtual Result UpdatePenaltyDate()
        {
            var result = Result.Success;

            const string sql = "UPDATE Billing.LineItem SET PenaltyDate = @PenaltyDate, PenalizedFlag = @IsFullyPenalized, PaidStat=@PaidStat  WHERE LineItemKey = @LineItemKey";

            // Counts the item as paid when principal charge plus principal payment nets to zero or
            // less; for example, 100 and -100 gives paid.
            var isPaid = ((PrincipalCharge + PrincipalPayment) <= 0);
            // This path only turns an unpaid item into a paid one; it never resets an already-paid
            // item.
            if (IsPaidStat == false)
            {

                if (isPaid)
                {
                    IsPaidStat = isPaid;
                    LineItemProxy.SetPaidStatusFlagAndValidateDebts(IsPaidStat);
                }
            }
            var slRules = new DBParameterCollection
            {
                new DBParameter("@PenaltyDate", PenaltyDate, DbType.DateTime),
                new DBParameter("@IsFullyPenalized", IsFullyPenalized ? "Y" : "N", DbType.String),
                new DBParameter("@PaidStat", IsPaidStat ? "Y" : "N", DbType.String),
                new DBParameter("@LineItemKey", LineItemKey, DbType.Int64)
            };

            // Runs under the bill's AccessUser and adds the database result to the returned
            // Result.
            result += DatabaseOperations.ExecuteNonSelectQuery(sql, slRules, Bill.AccessUser);

            return result;
        }

        #endregion Methods


    }
}
