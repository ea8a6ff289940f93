/*
 * Refreshes bills already saved for one batch of a bill run. It copies each posted bill's mail-to
 * address from the send-bill-to history, recalculates bill balances, and, when the
 * payments-by-arrangement feature switch is on, inserts arrangement transactions for the bills.
 * Invoke runs these steps through RefreshBills, which picks an Oracle or SQL Server form of each
 * statement from the cloned bill run's IsSQLServer flag and leaves later steps unrun once one step
 * fails. Every statement is limited to the bill run key and to the batch identifier taken from
 * Accounts.LastRecordStart. Balance updates go through the nested RefreshBillBalances, which
 * OnHalt can stop between its queries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Welririx.Core;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.Data;
using Welririx.Core.AccessControl;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BillingCommon;
using System.Linq;
namespace Welririx.Billing.BatchProcesses.BillGeneration.Tasks
{
    /// <summary>
    /// This class is derived from BillGenerationTask(), and provides the logic for the Calculation and Saving
    /// of the Refresh Bill and all it's Helper functions.
    /// </summary>
    public class RefreshBillTask : BillGenerationTask
    {
        // Private Fields
        private bool _refreshBalances;
        /// <summary>
        /// Backing flags for IsRefreshBillTo and IsRefreshBalances; once a getter sets one to true,
        /// nothing in this class sets it back to false.
        /// </summary>
        private bool _refreshBillTo;
        /// <summary>
        /// Held in a field so OnHalt can reach the balance refresher while UpdateBillBalances is
        /// running; it stays null until RefreshBills reaches the balance step.
        /// </summary>
        private RefreshBillBalances _refreshBillBalances;
        #region Properties

        /// <summary>
        /// True when the cloned bill run is posting or asks for mail-to info to be refreshed; it
        /// decides whether RefreshBills rewrites the bills' address columns.
        /// </summary>
        public bool IsRefreshBillTo
        {
            get
            {                
                if (Context.ClonedBillRun.IsPosting)
                {
                    _refreshBillTo = true;
                }
                else if (Context.ClonedBillRun.IsRefreshBillMailToInfo)
                {
                    _refreshBillTo = true;
                }                
                return _refreshBillTo;
            }

        }

        /// <summary>
        /// Same rule as IsRefreshBillTo, but for balances: posting always means a balance refresh,
        /// and otherwise the bill run's IsRefreshBillBalances flag decides.
        /// </summary>
        public bool IsRefreshBalances
        {
            get
            {
                if (Context.ClonedBillRun.IsPosting)
                {
                    _refreshBalances = true;
                }
                else if (Context.ClonedBillRun.IsRefreshBillBalances)
                {
                    _refreshBalances = true;
                }
                return _refreshBalances;
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Инициализирует новый экземпляр класса 'RefreshBillTask'
        /// </summary>
        public RefreshBillTask() { }

        public RefreshBillTask(BillGenerationContext context, AccountList accounts) : base(context, accounts) { }

        #endregion Constructors

        #region BatchTaskProcessBase

        /// <summary>
        /// Runs the refresh unless the task is halting. When the bill run is aborting posting, the
        /// refresh is skipped and Success is recorded. Failures and exceptions are logged through
        /// the context, and the outcome replaces LastInvocationResult rather than adding to it.
        /// </summary>
        public override void Invoke()
        {
            Result result = Result.Success;
            if (!IsHalting)
            {
                try
                {
                    if (!Context.ClonedBillRun.IsAbortPosting)
                    {
                        result += RefreshBills();
                    }
                    if (result.HasFailed)
                    {
                        Context.LogException(result, this);
                    }
                }
                catch (Exception ex)
                {
                    // An exception escaping RefreshBills is turned into a severe result, so the
                    // batch sees a failed result instead of an unhandled exception.
                    result += new Result(this, (Int64)BillGenerationMessages.ExceptionWithClassName,
                                    ResultSeverity.Severe, ex);
                    Context.LogException(result, this);
                }
            }
            LastInvocationResult = result;
        }
        #endregion

        #region Driver

        /// <summary>
        /// Runs three refresh steps in order: mail-to, balances, then arrangement transactions.
        /// Each later step is gated on result.IsSuccess, so a failure leaves the later steps unrun
        /// and that failure is returned.
        /// </summary>
        private Result RefreshBills()
        {
            Result result = Result.Success;
            try
            {
                if (IsRefreshBillTo)
                {
                    ProcessLog.Publish(ProcessLog.BillRunLog, this, "Updating Bill Mail To... ");
                    // SENDTO
                    if (!Context.ClonedBillRun.IsSQLServer)
                    {
                        // Both mail-to methods write the same ten columns; only the SQL dialect
                        // differs, chosen by the cloned bill run's IsSQLServer flag.
                        result += UpdateBillsMailToOracle();
                    }else
                    {
                        result += UpdateBillsMailToSql();
                    }
                    if (result.HasFailed)
                    {
                        ProcessLog.Publish(ProcessLog.BillRunLog, this, "Update Mail To failed Update Balances will not be run! " + result.ToString());
                    }
                }
                if (result.IsSuccess && IsRefreshBalances)
                {
                    ProcessLog.Publish(ProcessLog.BillRunLog, this, "Updating Account Balances... ");
                    // A bill type key above 1 refreshes balances for the bill run's own bill type;
                    // otherwise the keys are collected from the bills in this batch. Example:
                    // accounts whose bills have types 2, 3 and 2 give the keys {2, 3}.
                    if (Context.ClonedBillRun.BillType.BillTypeKey > 1)
                    {
                        _refreshBillBalances = new RefreshBillBalances(Context.ClonedBillRun, Accounts.LastRecordStart);
                    }
                    else
                    {
                        // SelectMany flattens each account's bill type keys and Distinct removes
                        // repeats, so each type is passed once.
                        var billTypes = Accounts.Select(a => a.Bills.Select(x => x.BillType.BillTypeKey)).SelectMany(x => x).Distinct();
                        _refreshBillBalances = new RefreshBillBalances(Context.ClonedBillRun, Accounts.LastRecordStart, billTypes);
                    }
                    // Runs synchronously; while it runs, OnHalt can set the refresher's halt flag,
                    // which is checked before each balance query.
                    result += _refreshBillBalances.UpdateBillBalances(Context.User);
                }
                //Payment Arrangement Transactions
                if (result.IsSuccess && BillGenerationContext.FeatureSwitches.IsActivated(BillingFeatureSwitches.PaymentsByArrangements))
                {
                    // Reached only when the earlier steps succeeded and the PaymentsByArrangements
                    // feature switch is activated.
                    ProcessLog.Publish(ProcessLog.BillRunLog, this, "Inserting Payment Transactions...");
                    if (!Context.ClonedBillRun.IsSQLServer)
                    {
                        result += InsertPaymentArrangementTransactionOracle();
                    }else
                    {
                        result += InsertPaymentArrangementTransactionSql();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from any step is folded into the returned result, and Invoke then
                // logs it as a failure.
                result += new Result(this, (Int64)BillGenerationMessages.ExceptionWithClassName,
                    ResultSeverity.Severe, "System Exception. " , ex);
            }
            return result;
        }

        /// <summary>
        /// Passes the halt to the balance refresher, if one was created, before the base handler
        /// runs, so balance queries not yet started are skipped.
        /// </summary>
        public override void OnHalt(object source, BatchTaskEventArgs e)
        {
            if (_refreshBillBalances != null)
            {
                _refreshBillBalances.Halt();
            }
            base.OnHalt(source, e);
        }

        /// <summary>
        /// Copies address columns onto each posted bill of this run and batch. The source is the
        /// account's SENDBILLTO row with the latest EffectiveDate on or before the bill's
        /// BillPerToDate. Example: rows effective on the 1st and the 20th, with a period ending on
        /// the 15th, give the row from the 1st.
        /// </summary>
        protected Result UpdateBillsMailToSql()
        {
            var result = Result.Success;
            var sbQuery = new StringBuilder();

            DBParameterCollection parameters = new DBParameterCollection
                                               {
                                                   new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32),
                                                   new DBParameter("@BatchIdentifier", Accounts.LastRecordStart, DbType.Int32)
                                               };

            sbQuery.Append(" UPDATE BILLING.BILL SET BILLING.BILL.BILLTO=SendBillTo.SENDTOLINE1, BILLING.BILL.BILLTOLINE2=SendBillTo.SENDTOLINE2, BILLING.BILL.ADDR1=SendBillTo.ADDR1,");
            sbQuery.Append(" BILLING.BILL.ADDR2=SendBillTo.ADDR2, BILLING.BILL.CITY=SendBillTo.CITY, BILLING.BILL.ZIP=SendBillTo.ZIP, ");
            sbQuery.Append(" BILLING.BILL.STATE=SendBillTo.STATE, BILLING.BILL.COUNTRY=SendBillTo.COUNTRY, BILLING.BILL.CASSVER=SendBillTo.CASSVER, BILLING.BILL.CARRT=SendBillTo.CARRT ");
            sbQuery.Append(" FROM ( ");
            sbQuery.Append(" SELECT BILL.BillKey, SBT.EffectiveDate, SBT.SENDTOLINE1, SBT.SENDTOLINE2, SBT.ADDR1, SBT.ADDR2, SBT.CITY,  SBT.ZIP, SBT.STATE, SBT.COUNTRY, SBT.CASSVER, SBT.CARRT ");
            sbQuery.Append(" FROM BILLING.SENDBILLTO SBT INNER JOIN BILLING.BILL BILL ON (BILL.ACCOUNTKEY = SBT.Accountkey) ");
            sbQuery.Append(" WHERE BILL.Billrunkey = @BillRunKey ");
            sbQuery.Append(" AND BILL.BatchIdentifier = @BatchIdentifier ");            
            sbQuery.Append(" AND Bill.POSTEDFLAG='Y' AND SendBillToKey = ( ");
            // TOP 1 keeps the middle subquery to a single key when several rows for the account
            // share that latest effective date, so the equality comparison gets one value.
            sbQuery.Append(" SELECT TOP 1 SendBillToKey FROM Billing.SendBillTo MidSBT WHERE EffectiveDate = ( ");
            sbQuery.Append(" SELECT MAX(EffectiveDate) FROM Billing.SendBillTo InnerSBT ");
            sbQuery.Append(" WHERE InnerSBT.EffectiveDate<= BILL.BillPerToDate ");
            sbQuery.Append(" AND InnerSBT.AccountKey = BILL.ACCOUNTKEY ) ");
            sbQuery.Append(" AND MidSBT.AccountKey = BILL.ACCOUNTKEY ) ) SendBillTo ");
            // Joining the derived table back to BILLING.BILL by BillKey ties each chosen address
            // to the bill being updated. Bills with no qualifying address row are not in the
            // derived table, so their columns are left unchanged.
            sbQuery.Append(" INNER JOIN BILLING.BILL ON SendBillTo.BillKey = BILLING.BILL.BillKey ");
            sbQuery.Append(" WHERE Billing.Bill.BillRunKey=@BillRunKey ");
            sbQuery.Append(" AND Billing.Bill.BatchIdentifier = @BatchIdentifier ");
            sbQuery.Append(" AND Billing.Bill.POSTEDFLAG='Y' ");

            result += DatabaseOperations.ExecuteNonSelectQuery(sbQuery.ToString(), parameters, Context.User);
            
            return result;
        }

        /// <summary>
        /// Inserts one type 'B' arrangement transaction, with payment key 1, for each posted bill
        /// of this run and batch. The bill's account must have an arrangement with both flags 'N',
        /// a status other than S, U or B, and a bill-type entry matching the bill. A bill that
        /// matches two such arrangements gets two rows.
        /// </summary>
        protected Result InsertPaymentArrangementTransactionSql()
        {
            var result = Result.Success;

            // The recorded timestamp is the bill run's due date, and the current employee fills
            // both TRANSACTIONBY and ADDBY.
            DBParameterCollection parameters = new DBParameterCollection
                                               {
                                                   new DBParameter("@TransactionDateTime", Context.ClonedBillRun.DueDate, DbType.DateTime),
                                                   new DBParameter("@EmployeeId", Context.User.Employee.EmployeeID, DbType.String),
                                                   new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32),
                                                   new DBParameter("@BatchIdentifier", Accounts.LastRecordStart, DbType.Int32),
                                               };

            var sbQuery = new StringBuilder();
            sbQuery.Append(" INSERT INTO BILLING.ARRANGEMENTTRANSACTION ( TRANSACTIONDTTM,TRANSACTIONBY,BILLKEY,PAYMENTKEY,TRANSACTIONAMT,TRANSACTIONTYPE,ADDBY,PAYMENTARRANGEMENTKEY ) ");
            sbQuery.Append(" SELECT @TransactionDateTime,@EmployeeId,Bill.BillKey,1,");
            // FetchRebateAmount is called while the text is built, and that call also adds its
            // parameters to the collection before the statement runs. Example: deposit 10,
            // discount -2, principal 100 and a tax sum of 8 give 116.
            sbQuery.Append(" Bill.DepositLineItemsAmount + Bill.DiscountLineItemsAmount + Bill.PrincipalTotalAmount + " + FetchRebateAmount(parameters) + ", ");
            sbQuery.Append(" 'B',@EmployeeId,PaymentArrangment.PAYMENTARRANGMENTKEY ");
            sbQuery.Append(" FROM BILLING.BILL Bill ");
            sbQuery.Append(" INNER JOIN BILLING.PAYMENTARRANGMENT PaymentArrangment ON PaymentArrangment.AccountKey=Bill.AccountKey AND PaymentArrangment.PAYMENTSONLYFLAG='N' AND PAYOLDESTFIRSTFLAG = 'N' AND ARRANGEMENTSTATUS <> 'S' AND ARRANGEMENTSTATUS <> 'U' AND ARRANGEMENTSTATUS <> 'B' ");
            sbQuery.Append(" INNER JOIN BILLING.ARRANGEMENTBILLTYPE ArrangmentBillType ON ArrangmentBillType.PAYMENTARRANGeMENTKEY=PaymentArrangment.PAYMENTARRANGMENTKEY AND ArrangmentBillType.BillTypeKey=Bill.BillTypeKey ");
            sbQuery.Append(" WHERE Bill.BillRunKey=@BillRunKey AND Bill.POSTEDFLAG='Y' ");
            sbQuery.Append(" AND Bill.BatchIdentifier = @BatchIdentifier");

            result += DatabaseOperations.ExecuteNonSelectQuery(sbQuery.ToString(), parameters, Context.User);
            
            return result;
        }

        private string FetchRebateAmount(DBParameterCollection parameters)
        {
            DBParameter param;

            var function = HelperMethods.GetNullFunc(Context.ClonedBillRun.GetProvider().PlatformVendor, "SUM(TranAmt)", 0.0, "@TranAmount", out param);

            // The sum covers every bill of the account in this run and batch, not just the outer
            // bill. It relies on the alias Bill and on the @BillRunKey and @BatchIdentifier
            // parameters defined by the caller.
            string sqlString =
                "(SELECT " + function +
                " FROM Billing.Bill BillInner INNER JOIN Billing.LineItem LineItem ON BillInner.BillKey = LineItem.BillKey INNER JOIN Billing.AcctTran AcctTran ON AcctTran.LineItemKey = LineItem.LineItemKey " +
                "WHERE BillInner.BillRunKey=@BillRunKey AND BillInner.BatchIdentifier = @BatchIdentifier AND AcctTran.TransactionType = @Type AND AcctTran.AccountKey = Bill.AccountKey)";
            // The parameter produced by GetNullFunc and @Type are added here because the returned
            // text refers to them.
            parameters.Add(param);
            parameters.Add(new DBParameter("@Type", (int)TransactionType.Tax, DbType.Int32));
            return sqlString;
        }

        protected Result UpdateBillsMailToOracle()
        {
            var result = Result.Success;

            DBParameterCollection parameters = new DBParameterCollection
                                               {
                                                   new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32),
                                                   new DBParameter("@BatchIdentifier", Accounts.LastRecordStart, DbType.Int32),
                                                   new DBParameter("@Posted", "Y", DbType.String)
                                               };

            // The rownum = 1 condition in the middle subquery does the job of TOP 1 when several
            // address rows share the latest effective date.
            var sbQuery =
                " UPDATE BILLING.BILL BillMain"
                + " SET ( BILLTO, BILLTOLINE2, ADDR1, ADDR2, CITY, ZIP, STATE,"
                + " COUNTRY, CASSVER, CARRT ) "
                + " =  ( SELECT SendBillTo.SENDTOLINE1, SendBillTo.SENDTOLINE2, SendBillTo.ADDR1, SendBillTo.ADDR2, SendBillTo.CITY, SendBillTo.ZIP, SendBillTo.STATE, " 
                + " SendBillTo.COUNTRY, SendBillTo.CASSVER, SendBillTo.CARRT " 
                + " FROM (" 
                + " SELECT BILL.BillKey, SBT.EffectiveDate, SBT.SENDTOLINE1, SBT.SENDTOLINE2, SBT.ADDR1, SBT.ADDR2, SBT.CITY, "
                + " SBT.ZIP, SBT.STATE,"
                + " SBT.COUNTRY, SBT.CASSVER, SBT.CARRT FROM BILLING.SENDBILLTO SBT"
                + " INNER JOIN BILLING.BILL BILL ON (BILL.ACCOUNTKEY = SBT.Accountkey)"
                + " WHERE BILL.Billrunkey = @BillRunKey"
                + " AND BILL.BatchIdentifier = @BatchIdentifier"
                + " AND UPPER(Bill.POSTEDFLAG)=@Posted"
                + " AND SendBillToKey = ("
                + " SELECT SendBillToKey FROM Billing.SendBillTo MidSBT"
                + " WHERE EffectiveDate = ("
                + " SELECT MAX(EffectiveDate)"
                + " FROM Billing.SendBillTo InnerSBT"
                + " WHERE InnerSBT.EffectiveDate<= BILL.BillPerToDate" 
                + " AND InnerSBT.AccountKey = BILL.ACCOUNTKEY ) and rownum = 1"
                + " AND MidSBT.AccountKey = BILL.ACCOUNTKEY ) )"
                + " SendBillTo "
                + " WHERE SendBillTo.BillKey = BillMain.BillKey ) "
                + " WHERE BillMain.BillRunKey=@BillRunKey "
                + " AND UPPER(BillMain.POSTEDFLAG)=@Posted" 
                + " AND BILLMain.BatchIdentifier = @BatchIdentifier";

            result += DatabaseOperations.ExecuteNonSelectQuery(sbQuery, parameters, Context.User);
            
            return result;
        }

        protected Result InsertPaymentArrangementTransactionOracle()
        {
            var result = Result.Success;

            DBParameterCollection parameters = new DBParameterCollection
                                               {
                                                   new DBParameter("@TransactionDateTime", Context.ClonedBillRun.DueDate, DbType.DateTime),
                                                   new DBParameter("@EmployeeId", Context.User.Employee.EmployeeID, DbType.String),
                                                   new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32),
                                                   new DBParameter("@BatchIdentifier", Accounts.LastRecordStart, DbType.Int32),
                                                   new DBParameter("@Type", (int)TransactionType.Tax, DbType.Int32),
                                                   new DBParameter("@Posted", "Y", DbType.String),
                                                   new DBParameter("@OldestFirst", "N" ,DbType.String)
                                               };

            var sbQuery = 
                "INSERT INTO BILLING.ARRANGEMENTTRANSACTION ("
                + " ARRANGEMENTTRANSACTIONKEY,TRANSACTIONDTTM,TRANSACTIONBY,"
                + " BILLKEY,PAYMENTKEY,TRANSACTIONAMT,TRANSACTIONTYPE,ADDBY,PAYMENTARRANGEMENTKEY ) "
                + " SELECT "
                + " Billing.ZEQ_ARRANGEMENTTRANSACTION.NEXTVAL,@TransactionDateTime,@EmployeeId,"
                + " Bill.BillKey,1,"
                + " Bill.DepositLineItemsAmount + Bill.DiscountLineItemsAmount + Bill.PrincipalTotalAmount + " + FetchRebateAmount(parameters) + ", "
                + " 'B',@EmployeeId,PaymentArrangment.PAYMENTARRANGMENTKEY "
                + " FROM BILLING.BILL Bill "
                + " INNER JOIN BILLING.PAYMENTARRANGMENT PaymentArrangment ON PaymentArrangment.AccountKey=Bill.AccountKey"
                + " AND UPPER(PaymentArrangment.PAYMENTSONLYFLAG)=@OldestFirst"
                + " AND UPPER(PAYOLDESTFIRSTFLAG) = @OldestFirst"
                + " AND UPPER(ARRANGEMENTSTATUS) <> 'S' AND UPPER(ARRANGEMENTSTATUS) <> 'U' AND UPPER(ARRANGEMENTSTATUS) <> 'B'"
                + " INNER JOIN BILLING.ARRANGEMENTBILLTYPE ArrangmentBillType ON ArrangmentBillType.PAYMENTARRANGeMENTKEY=PaymentArrangment.PAYMENTARRANGMENTKEY AND ArrangmentBillType.BillTypeKey=Bill.BillTypeKey "
                + " WHERE Bill.BillRunKey=@BillRunKey AND UPPER(Bill.POSTEDFLAG)=@Posted"
                + " AND Bill.BatchIdentifier = @BatchIdentifier ";
            
            result += DatabaseOperations.ExecuteNonSelectQuery(sbQuery, parameters, Context.User);
            
            return result;


        }
        /// <summary>
        /// Refreshes stored bill balances for one bill run and batch. It runs, one at a time, the
        /// update statements AccountBalance builds for the chosen bill type keys, and a halt flag
        /// lets another caller stop it between statements.
        /// </summary>
        public class RefreshBillBalances
        {
            private readonly IBillRun _clonedBillRun;            
            private readonly int _billRunKey;
            private readonly int _batchIdentifier;
            private readonly List<int> _billTypeKeys = new List<int>();
            private bool _isHalting;
            
            public RefreshBillBalances(IBillRun clonedBillRun, int batchIdentifier)
            {
                _clonedBillRun = clonedBillRun;
                _billTypeKeys.Add(clonedBillRun.BillType.BillTypeKey);
                _billRunKey = clonedBillRun.BillRunKey;
                _batchIdentifier = batchIdentifier;
            }

            /// <summary>
            /// Chains to the first constructor, which stores the bill run's own type key, then
            /// replaces that list with the given keys, so only billTypes is used; an empty sequence
            /// gives an empty list.
            /// </summary>
            public RefreshBillBalances(IBillRun clonedBillRun, int batchIdentifier, IEnumerable<int> billTypes)
                : this(clonedBillRun, batchIdentifier)
            {
                _billTypeKeys = new List<int>(billTypes);
            }

            /// <summary>
            /// Only sets a flag: a statement already executing is not interrupted, and the loop
            /// stops before the next one.
            /// </summary>
            public void Halt()
            {
                _isHalting = true;
            }

            /// <summary>
            /// Gets the statements from AccountBalance, keyed by the bill generate date, and runs
            /// them in order, stopping on a halt or on the first failure. Example: with three
            /// statements where the second fails, only "1 of 3" is logged, the failure is returned
            /// and the third never runs.
            /// </summary>
            public Result UpdateBillBalances(IAccessUser user)
            {
                Result result = Result.Success;
                ProcessLog.Publish(ProcessLog.BillRunLog, this, "Updating Bill Balances from Bill Batch " + _batchIdentifier.ToString() + " using Date Time: " + _clonedBillRun.BillGenerateDate.ToString());
                var accountBalance = new AccountBalance(user, _clonedBillRun.BillGenerateDate);
                DBStmtAndAll[] refreshQueries = accountBalance.FetchUpdateBillBalanceQueries(_clonedBillRun.BillGenerateDate, _billTypeKeys, _batchIdentifier, _billRunKey);
                int counter = 0;
                int numRows;
                foreach (DBStmtAndAll refreshQuery in refreshQueries)
                {
                    if(_isHalting)
                    {
                        break;
                    }
                    result += DatabaseOperations.ExecuteNonSelectQuery(refreshQuery, user, out numRows);
                    if(result.HasFailed)
                    {
                        break;
                    }
                    // The counter advances only after a successful statement, so each log line
                    // shows how many statements have finished so far.
                    ProcessLog.Publish(ProcessLog.BillRunLog, this, string.Format("Successfully updated {0} Bill Balances ({1} of {2}) ", numRows, ++counter, refreshQueries.Length));
                }
                return result;
            } 
        }    

        #endregion
    }
}
