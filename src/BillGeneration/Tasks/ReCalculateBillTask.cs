/*
 * Undoes the calculation of a bill run so it can be calculated again. Inside one named transaction
 * it runs DELETE and UPDATE statements that remove or detach the run's line items, rates,
 * messages, readings and related rows, and reset each unposted bill of the run to empty amounts
 * and flags. Invoke wraps the work in the provider's retry helper, and ExecuteAllQueries picks the
 * statement list by run type and runs it in order with @BillRunKey bound. The query builders nest
 * shared subqueries that select the run's unposted bill keys and line item keys. Statement order
 * matters because later statements find their rows through tables that earlier ones have not yet
 * cleared. OnAfterInvoke records the recalculation activity only when the stored result is a
 * success.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchManager.Generation;
using Welririx.Core.Data;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Tasks
{
    /// <summary>
    /// Batch task whose whole effect is the statements sent by ExecuteAllQueries; its outcome is
    /// exposed through LastInvocationResult for OnAfterInvoke and the batch framework.
    /// </summary>
    public class ReCalculateBillTask : WelririxContextTask
    {
        #region Constructors
        /// <summary>
        /// Leaves the context to the base class; Context must hold a BillGenerationContext before
        /// Invoke, because every step reads it through the typed Context property.
        /// </summary>
        public ReCalculateBillTask()
        {
        }

        public ReCalculateBillTask(BillGenerationContext context)
            : base(context)
        {
        }
        #endregion

        #region Invoke
        /// <summary>
        /// Runs the reset once unless the task is halting; when halting, nothing is sent and the
        /// stored result stays Success.
        /// </summary>
        public override void Invoke()
        {
            Result res = Result.Success;

            if (IsHalting == false)
            {
                try
                {
                    ProcessLog.Publish(ProcessLog.BillRunLog, this, "ReCalculation Phase started.");


                    // The lambda is handed to ExecuteWithRetry, so beginning the transaction and
                    // running every statement form one unit the provider may repeat; statements
                    // run only if BeginTransaction succeeded.
                    res += this.Context.User.GetProvider().ExecuteWithRetry(()=>
                           {
                               Result result = Result.Success;
                               result += this.Context.User.BeginTransaction("ReCalculateTask");
                               if (result.IsSuccess)
                                   result += this.ExecuteAllQueries();
                               return result;
                           });
                }
                catch (Exception e)
                {
                    // Catches what escapes the retry helper and records it as a Retry-severity
                    // result, which the finally block then tests.
                    res += new Result(2519999L, ResultSeverity.Retry, e);
                }

                finally
                {
                    // Runs after success, a caught exception or a failed result alike; both the
                    // commit and the rollback are issued through the cloned bill run under the
                    // same name that was given to BeginTransaction.
                    if (res.IsSuccess)
                    {
                        res += Context.ClonedBillRun.CommitTransaction("ReCalculateTask");
                        ProcessLog.Publish(ProcessLog.BillRunLog, this, "ReCalculation Phase ended successfully.");
                    }
                    else
                    {
                        res += Context.ClonedBillRun.RollBackTransaction("ReCalculateTask");
                        Context.LogException(res, this);
                    }
                }
            }

            // Stored even when halting, so OnAfterInvoke reads Success in that case.
            LastInvocationResult = res;
        }

        /// <summary>
        /// Executes the chosen statements one at a time in list order and returns the combined
        /// result; the first failing statement stops the loop, and later statements are not sent.
        /// </summary>
        private Result ExecuteAllQueries()
        {
            Result res = Result.Success;
            // Utility billing runs get the longer list, which also clears readings, trade waste,
            // account activity and fixed-charge data; any other run type gets the five-statement
            // list.
            ArrayList sqls = Context.ClonedBillRun.RunType == BillRunType.UtilityBilling ? GetDeleteUtilityBillDetailsQueries() : GetDeleteBillDetailsQueries(Context.User.GetProvider());
            foreach (StringBuilder sql in sqls)
            {
                // A new parameter collection per statement binds only @BillRunKey as Int32; every
                // statement in either list refers to that parameter, directly or through the
                // shared key subqueries.
                DBParameterCollection pColl = new DBParameterCollection();
                pColl.Add(new DBParameter("@BillRunKey", Context.ClonedBillRun.BillRunKey, DbType.Int32));
                res += DatabaseOperations.ExecuteNonSelectQuery(sql.ToString(), pColl, Context.User);
                if (res.HasFailed)
                    break;
            }
            return res;
        }
        #endregion

        #region Events
        /// <summary>
        /// Records a ReCalculate activity from TaskStarted only when the last invocation succeeded,
        /// then lets the base handler run.
        /// </summary>
        public override void OnAfterInvoke(object source, BatchTaskEventArgs e)
        {
            if (LastInvocationResult.IsSuccess)
                Context.Statistics.ManageActivity(this.TaskStarted, NullDefault.DateTimeDefault, BillRunActivityType.ReCalculate);
            base.OnAfterInvoke(source, e);
        }
        #endregion

        #region Queries
        /// <summary>
        /// Statement list for non-utility runs. Rate rows are detached before line items are
        /// deleted, because both the detach and the message delete select their rows by joining the
        /// run's unposted bills to LINEITEM.
        /// </summary>
        private static ArrayList GetDeleteBillDetailsQueries(CDBProvider prov)
        {
            ArrayList lst = new ArrayList();
            lst.Add(GetLineItemRate_UpdateQuery(prov));
            lst.Add(GetBillMessages_DeleteQuery(prov));
            lst.Add(GetProcessLog_DeleteQuery());
            // After this delete, GetLineItemKeyQuery finds no rows for the run, so any statement
            // that filters on line item keys has to be listed above it.
            lst.Add(GetLineItem_DeleteQuery(prov));
            // Resets rather than deletes the bills, so the run's BillKey values remain in
            // BILLING.BILL.
            lst.Add(GetBill_UpdateQuery(prov));
            return lst;
        }

        /// <summary>
        /// Statement list for utility billing runs; most builders use the cloned bill run's
        /// provider. Every statement keyed on line item keys or on a Bill-to-LineItem join precedes
        /// the LINEITEM delete near the end.
        /// </summary>
        private ArrayList GetDeleteUtilityBillDetailsQueries()
        {
            ArrayList lst = new ArrayList();
            // Historical usage details are matched on their LINEITEM column against the run's line
            // item keys.
            lst.Add(GetAccountHistoricalUsageDetail_DeleteQuery(Context.ClonedBillRun.GetProvider()));
            // The calculation details are found through the rate rows, so they go first.
            lst.Add(GetCalculationDetail_DeleteQuery(Context.ClonedBillRun.GetProvider()));
            // Rate rows with ACCOUNTSERVICEKEY above 1 are deleted; the next statement keeps those
            // with ACCOUNTSERVICEKEY of 1 or less, or NULL, and only sets their LINEITEMKEY to 1,
            // so the two filters do not overlap.
            lst.Add(GetLineItemRate_DeleteQuery(Context.ClonedBillRun.GetProvider()));
            lst.Add(GetLineItemRate_UpdateQuery(Context.ClonedBillRun.GetProvider()));
            // The vendor test here reads the user's provider, while the trade waste builder below
            // tests the cloned bill run's IsSQLServer flag.
            if (Context.User.GetProvider().PlatformVendor == PlatformVendor.SQLServer)
                lst.Add(GetFixedChargeAddressServiceUpdateQuerySql());
            else
                lst.Add(GetFixedChargeAddressServiceUpdateQuery_Oracle());
            lst.Add(GetLineItemTrackedRead_DeleteQuery(Context.ClonedBillRun.GetProvider()));

            // Each tracked-reading table is cleared only when the matching service is licensed on
            // the cloned bill run.
            if (Context.ClonedBillRun.IsWaterLicensed)
                lst.Add(GetWaterTrackedRead_DeleteQuery(Context.ClonedBillRun.GetProvider()));
            if (Context.ClonedBillRun.IsSewerLicensed)
                lst.Add(GetSewerTrackedRead_DeleteQuery(Context.ClonedBillRun.GetProvider()));
            if (Context.ClonedBillRun.IsStormLicensed)
                lst.Add(GetStormTrackedRead_DeleteQuery(Context.ClonedBillRun.GetProvider()));

            // Must run before GetTradeWasteSamples_UpdateQuery, because the average finds its
            // samples through TradeWasteSample.LineItemKey, which that statement sets to 1.
            lst.Add(GetAccountTradeWasteFieldUpdateQuery());
            lst.Add(GetTradeWasteSamples_UpdateQuery());
            lst.Add(GetAccountTradeWaste_UpdateQuery(Context.ClonedBillRun.GetProvider()));
            lst.Add(GetAcctAct_UpdateQuery(Context.ClonedBillRun.GetProvider()));
            // Reads setup keys from BILLMESSAGES, so it must precede the BILLMESSAGES delete that
            // follows.
            lst.Add(BillMessagesSetup_UpdateQuery(Context.ClonedBillRun.GetProvider()));
            lst.Add(GetBillMessages_DeleteQuery(Context.ClonedBillRun.GetProvider()));
            lst.Add(GetProcessLog_DeleteQuery());
            lst.Add(GetLineItemImpArea_DeleteQuery(Context.ClonedBillRun.GetProvider()));
            lst.Add(GetLineItem_DeleteQuery(Context.ClonedBillRun.GetProvider()));
            lst.Add(GetBill_UpdateQuery(Context.ClonedBillRun.GetProvider()));
            return lst;
        }

        /// <summary>
        /// Detaches rather than deletes rate rows whose ACCOUNTSERVICEKEY is 1 or less or NULL by
        /// setting their LINEITEMKEY to 1; only rows tied to the run's unposted line items are
        /// touched.
        /// </summary>
        private static StringBuilder GetLineItemRate_UpdateQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" UPDATE BILLING.LINEITEMRATE SET LINEITEMKEY=1 WHERE ( ACCOUNTSERVICEKEY<=1 OR ACCOUNTSERVICEKEY IS NULL ) AND ");
            sb.Append(@" LINEITEMKEY IN ( " + GetLineItemKeyQuery(prov) + " ) ");
            return sb;
        }
        /// <summary>
        /// Points account activity rows of the run's unposted bills to line item key 1.
        /// </summary>
        private static StringBuilder GetAcctAct_UpdateQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" UPDATE BILLING.ACCOUNTACTIVITY SET LINEITEMKEY = 1 WHERE BillKey IN (" + GetBillKeyQuery(prov) + " ) ");
            return sb;
        }
        private static StringBuilder GetLineItemImpArea_DeleteQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" DELETE FROM BILLING.LINEITEMIMPERVIOUSAREA WHERE LineItemKey IN (" + GetLineItemKeyQuery(prov) + " ) ");
            return sb;
        }
        private static StringBuilder GetLineItem_DeleteQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" DELETE FROM BILLING.LINEITEM WHERE BillKey IN (" + GetBillKeyQuery(prov) + " ) ");
            return sb;
        }
        /// <summary>
        /// Resets every amount column to 0, the listed flags to 'N', COLLKEY, INSTNO and LIENKEY to
        /// 1, and the dates and billing address columns to empty strings; the bill rows themselves
        /// stay.
        /// </summary>
        private static StringBuilder GetBill_UpdateQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" UPDATE BILLING.BILL SET DUEDATE='',BILLAMT=0,PAIDSTAT='N',CURRAMT=0,DLNQAMT=0,PENAMT=0, ");
            sb.Append(@" OVERAMT=0,ADJAMT=0,DEPDUEAMT=0,ACTUALAMT=0, ");
            sb.Append(@" COLLKEY=1,BILLADJAMT=0,CONCCRED=0,CONCSAPPLFLAG='N',INSTNO=1,LIENKEY=1, ");
            sb.Append(@" INSTTOTAMT=0,SETLAMT=0,POSTEDFLAG='N',OUTPUTFLAG='N', ");
            sb.Append(@" CALCULATEDFLAG='N',BILLDATE='',LIENAMT=0,DISPAMT=0,COLLAMT=0,ARNGAMT=0,ARNGPAYAMT=0, ");
            sb.Append(@" PRINCIPALTOTALAMOUNT=0 ");
            sb.Append(@" ,BILLTO='',ADDR1='',ADDR2='',CITY='',STATE='',ZIP='',COUNTRY='' ");
            sb.Append(@" WHERE BillKey IN (" + GetBillKeyQuery(prov) + " ) ");
            return sb;
        }

        private static StringBuilder GetBillMessages_DeleteQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" DELETE FROM BILLING.BILLMESSAGES WHERE BillKey IN (" + GetBillKeyQuery(prov) + " ) ");
            return sb;
        }

        /// <summary>
        /// Clears ExpDate on message setups referenced by the run's bill messages, skipping rows
        /// whose Accountkey is 1 or less.
        /// </summary>
        private static StringBuilder BillMessagesSetup_UpdateQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" UPDATE  BILLING.BILLTYPEMESSAGESSETUP Set ExpDate = null where  Accountkey > 1 and BillTypeMessagesSetupKey IN (" + GetBillMessagesSetups_UpdateQuery(prov) + " ) ");
            return sb;
        }

        /// <summary>
        /// Builds a SELECT, not an update, used as a subquery: the BillTypeMessageSetupKey of each
        /// message on the run's unposted bills.
        /// </summary>
        private static StringBuilder GetBillMessagesSetups_UpdateQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" SELECT BillTypeMessageSetupKey FROM BILLING.BILLMESSAGES WHERE BillKey IN  (" + GetBillKeyQuery(prov) + " ) ");
            return sb;
        }


        /// <summary>
        /// Matches batch log rows on ProcessKey alone, so it removes every log row keyed to this
        /// bill run key.
        /// </summary>
        private static StringBuilder GetProcessLog_DeleteQuery()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" DELETE FROM Core_BatchProcessing.BatchProcessingLog WHERE ProcessKey=@BillRunKey ");
            return sb;
        }
        /// <summary>
        /// Deletes the calculation details referenced by rate rows with ACCOUNTSERVICEKEY above 1,
        /// which are the rows GetLineItemRate_DeleteQuery deletes next.
        /// </summary>
        private static StringBuilder GetCalculationDetail_DeleteQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(" DELETE FROM Resources_RateTable.CalculationDetail WHERE CalculationDetailKey IN ( ");
            sb.Append(" SELECT CalculationDetailKey FROM BILLING.LINEITEMRATE WHERE ACCOUNTSERVICEKEY>1 ");
            sb.Append(" AND LineItemKey IN (" + GetLineItemKeyQuery(prov) + " ) )");
            return sb;
        }
        private static StringBuilder GetLineItemRate_DeleteQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" DELETE FROM BILLING.LINEITEMRATE WHERE ACCOUNTSERVICEKEY>1 AND ");
            sb.Append(@" LINEITEMKEY IN ( " + GetLineItemKeyQuery(prov) + " )");
            return sb;
        }
        /// <summary>
        /// SQL Server form of the fixed-charge update: for the run's line items whose service
        /// options have FixedChgInAdvanceFlag 'Y', sets each address service's FixedChgFromDate and
        /// FixedChgToDate from a derived table that left-joins the previous bill's line item and
        /// rate rows.
        /// </summary>
        private static StringBuilder GetFixedChargeAddressServiceUpdateQuerySql()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" UPDATE Billing.AddressService");
            sb.Append(@" SET FixedChgFromDate = AddrService.FixedChgFromDate, FixedChgToDate = AddrService.FixedChgToDate");
            sb.Append(@" FROM (");
            sb.Append(@" SELECT InnerBill.AddressServiceKey, FixedChgFromDate, FixedChgToDate FROM (");
            sb.Append(@" SELECT Bill.PreviousBillKey, AccountService.AddressServiceKey,");
            // When the bill has no previous bill key above 1, both AccountKey and
            // AccountServiceKey become 1; for example PreviousBillKey 0 yields keys 1 and 1, so
            // the rate join then looks for rows keyed 1 rather than the account's own.
            sb.Append(@" (CASE WHEN Bill.PreviousBillKey > 1 THEN Bill.AccountKey ELSE 1 END) As AccountKey,");
            sb.Append(@" (CASE WHEN Bill.PreviousBillKey > 1 THEN LI.AccountServiceKey ELSE 1 END) As AccountServiceKey");
            sb.Append(@" FROM Billing.Bill Bill INNER JOIN Billing.LineItem LI ON LI.BillKey = Bill.BillKey");
            sb.Append(@" INNER JOIN Billing.AccountService AccountService ON AccountService.AccountServiceKey = LI.AccountServiceKey");
            sb.Append(@" INNER JOIN Billing.ServiceOptions SO ON SO.ServiceOptionsKey = AccountService.ServiceOptionsKey");
            sb.Append(@" WHERE BillRunKey = @BillRunKey");
            sb.Append(@" AND FixedChgInAdvanceFlag = 'Y'");
            sb.Append(@" ) InnerBill LEFT JOIN Billing.LineItem LI ON LI.BillKey = InnerBill.PreviousBillKey AND LI.AccountServiceKey = InnerBill.AccountServiceKey");
            sb.Append(@" LEFT JOIN Billing.LineItemrate LIR ON LIR.LineItemKey = LI.LineItemKey AND LIR.AccountServiceKey = InnerBill.AccountServiceKey");
            sb.Append(@" AND LIR.AccountKey = InnerBill.AccountKey");
            sb.Append(@" ) AddrService");
            sb.Append(@" WHERE Billing.AddressService.AddressServiceKey = AddrService.AddressServiceKey");
            return sb;
        }
        /// <summary>
        /// Oracle form of the same update. The inner select in s is built once and appended twice:
        /// as a correlated subquery that supplies the two dates, and inside WHERE EXISTS; its final
        /// WHERE refers to the outer alias AddrService. The flag test here uses UPPER.
        /// </summary>
        private static StringBuilder GetFixedChargeAddressServiceUpdateQuery_Oracle()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" UPDATE Billing.AddressService AddrService");
            sb.Append(@" SET ( FixedChgFromDate, FixedChgToDate ) = (");
            sb.Append(@" SELECT FixedChgFromDate, FixedChgToDate");
            sb.Append(@" FROM (");
            StringBuilder s = new StringBuilder();
            s.Append(@" SELECT Bill.PreviousBillKey, AccountService.AddressServiceKey,");
            s.Append(@" (CASE WHEN Bill.PreviousBillKey > 1 THEN Bill.AccountKey ELSE 1 END) As AccountKey,");
            s.Append(@" (CASE WHEN Bill.PreviousBillKey > 1 THEN LI.AccountServiceKey ELSE 1 END) As AccountServiceKey");
            s.Append(@" FROM Billing.Bill Bill INNER JOIN Billing.LineItem LI ON LI.BillKey = Bill.BillKey");
            s.Append(@" INNER JOIN Billing.AccountService AccountService ON AccountService.AccountServiceKey = LI.AccountServiceKey");
            s.Append(@" INNER JOIN Billing.ServiceOptions SO ON SO.ServiceOptionsKey = AccountService.ServiceOptionsKey");
            s.Append(@" WHERE BillRunKey = @BillRunKey");
            s.Append(@" AND UPPER(FixedChgInAdvanceFlag) = 'Y'");
            s.Append(@" ) InnerBill LEFT JOIN Billing.LineItem LI ON LI.BillKey = InnerBill.PreviousBillKey AND LI.AccountServiceKey = InnerBill.AccountServiceKey");
            s.Append(@" LEFT JOIN Billing.LineItemrate LIR ON LIR.LineItemKey = LI.LineItemKey");
            s.Append(@" AND LIR.AccountServiceKey = InnerBill.AccountServiceKey AND LIR.AccountKey = InnerBill.AccountKey");
            s.Append(@" WHERE InnerBill.AddressServiceKey = AddrService.AddressServiceKey");
            sb.Append(s);
            sb.Append(@" )");
            // Without this filter, address services with no matching row would have both dates set
            // to NULL by the correlated subquery.
            sb.Append(@" WHERE EXISTS ( ");
            sb.Append(@" SELECT InnerBill.AddressServiceKey");
            sb.Append(@" FROM (");
            sb.Append(s);
            sb.Append(@" )");

            return sb;
        }
        /// <summary>
        /// Deletes tracked reads of the run's unposted line items, skipping line items whose key is
        /// 1 or less.
        /// </summary>
        private static StringBuilder GetLineItemTrackedRead_DeleteQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" DELETE FROM BILLING.LINEITEMTRACKEDREAD WHERE LineItemKey IN ( SELECT LineItemKey ");
            sb.Append(@" FROM BILLING.LINEITEM LineItem WHERE LineItem.LINEITEMKEY>1 AND ");
            sb.Append(@" BillKey IN (" + GetBillKeyQuery(prov) + " ) ) ");
            return sb;
        }

        private static StringBuilder GetWaterTrackedRead_DeleteQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" DELETE FROM BILLING.WATERTRACKEDREADING WHERE BILLKEY IN ");
            sb.Append(@" (" + GetBillKeyQuery(prov) + " ) ");
            return sb;
        }

        private static StringBuilder GetSewerTrackedRead_DeleteQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" DELETE FROM BILLING.SEWERTRACKEDREADING WHERE BILLKEY IN ");
            sb.Append(@" (" + GetBillKeyQuery(prov) + " ) ");
            return sb;
        }

        private static StringBuilder GetStormTrackedRead_DeleteQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" DELETE FROM BILLING.STORMTRACKREADING WHERE BILLKEY IN ");
            sb.Append(@" (" + GetBillKeyQuery(prov) + ") ");
            return sb;
        }

        /// <summary>
        /// Picks the SQL Server or Oracle form of the trade waste field update from the cloned bill
        /// run's IsSQLServer flag.
        /// </summary>
        private StringBuilder GetAccountTradeWasteFieldUpdateQuery()
        {
            return Context.ClonedBillRun.IsSQLServer ? GetAccountTradeWasteFieldSql() : GetAccountTradeWasteFieldOracle();
        }

        private static StringBuilder GetAccountTradeWasteFieldSql()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" UPDATE BILLING.ACCOUNTTWFIELD SET ResultValue = Converted ");
            sb.Append(@" FROM ( ");
            // Averages sample ResultValue per field, divides by 1000000 and multiplies by 100; for
            // example, samples of 2000000 and 4000000 average 3000000, giving 300. Unlike the key
            // subqueries, these joins do not filter on PostedFlag.
            sb.Append(@" SELECT TWS.ACCOUNTTWFIELDKEY, TWS.TRADEWASTEFIELDKEY, (AVG(TWS.ResultValue) / 1000000 ) * 100 as Converted ");
            sb.Append(@" FROM Billing.Bill Bill INNER JOIN Billing.LineItem li ON Bill.Billkey = li.Billkey ");
            sb.Append(@" INNER JOIN Billing.TradeWasteSample TWS ON TWS.LineItemKey = li.LineItemKey ");
            sb.Append(@" WHERE Billrunkey = @BillRunKey ");
            sb.Append(@" GROUP BY TWS.ACCOUNTTWFIELDKEY, TWS.TRADEWASTEFIELDKEY ) main ");
            sb.Append(@" WHERE BILLING.ACCOUNTTWFIELD.ACCOUNTTWFIELDKEY = Main.ACCOUNTTWFIELDKEY ");
            sb.Append(@" AND BILLING.ACCOUNTTWFIELD.TRADEWASTEFIELDKEY = Main.TRADEWASTEFIELDKEY ");
            return sb;
        }

        /// <summary>
        /// Oracle form: the correlated subquery averages samples matched on ACCOUNTTWFIELDKEY only,
        /// and the WHERE restricts the update to fields that have samples on the run's line items.
        /// </summary>
        private static StringBuilder GetAccountTradeWasteFieldOracle()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(" UPDATE BILLING.ACCOUNTTWFIELD ATWF ");
            sb.Append(" SET ResultValue = ");
            sb.Append(" ( SELECT (AVG(TWS.ResultValue) / 1000000 ) * 100 ");
            sb.Append(" FROM Billing.Bill Bill INNER JOIN Billing.LineItem li ON Bill.Billkey = li.Billkey ");
            sb.Append(" INNER JOIN Billing.TradeWasteSample TWS ON TWS.LineItemKey = li.LineItemKey ");
            sb.Append(" WHERE Billrunkey = @BillRunKey AND TWS.ACCOUNTTWFIELDKEY = ATWF.ACCOUNTTWFIELDKEY ) ");
            sb.Append(" WHERE ACCOUNTTWFIELDKEY IN ");
            sb.Append(" ( SELECT TWS.ACCOUNTTWFIELDKEY FROM Billing.Bill Bill INNER JOIN Billing.LineItem li ON Bill.Billkey = li.Billkey ");
            sb.Append(" INNER JOIN Billing.TradeWasteSample TWS ON TWS.LineItemKey = li.LineItemKey ");
            sb.Append(" WHERE Billrunkey = @BillRunKey AND TWS.ACCOUNTTWFIELDKEY = ATWF.ACCOUNTTWFIELDKEY ) ");
            return sb;
        }

        /// <summary>
        /// Sets LineItemKey to 1 on every sample linked to a line item of the run, excluding sample
        /// keys of 1 or less; no PostedFlag filter applies here.
        /// </summary>
        private static StringBuilder GetTradeWasteSamples_UpdateQuery()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(" UPDATE BILLING.TRADEWASTESAMPLE SET LineItemKey = 1 ");
            sb.Append(" WHERE TradeWasteSampleKey IN ( SELECT TradeWasteSampleKey ");
            sb.Append(" FROM Billing.Bill Bill INNER JOIN Billing.LineItem li ON Bill.Billkey = li.Billkey ");
            sb.Append(" INNER JOIN Billing.TradeWasteSample TWS ON TWS.LineItemKey = li.LineItemKey ");
            sb.Append(" WHERE TradeWasteSampleKey > 1 AND Billrunkey = @BillRunKey ) ");
            return sb;
        }

        /// <summary>
        /// Resets account trade waste rows tied to the run's unposted line items to line item key 1
        /// and BILLEDFLAG 'N', excluding keys of 1 or less.
        /// </summary>
        private static StringBuilder GetAccountTradeWaste_UpdateQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" UPDATE BILLING.ACCOUNTTRADEWASTE SET LineItemKey = 1, BILLEDFLAG='N' ");
            sb.Append(@" WHERE LineItemKey IN ( " + GetLineItemKeyQuery(prov) + " ) AND ACCOUNTTRADEWASTEKEY > 1 ");
            return sb;
        }

        private static StringBuilder GetBillKeyQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" SELECT Bill.BILLKEY FROM BILLING.BILL Bill WHERE " + prov.Dialect.RenderUpperExpression("Bill.PostedFlag", "'N'") + " AND BillRunKey=@BillRunKey ");
            return sb;
        }

        /// <summary>
        /// Shared subquery of line item keys belonging to the run's unposted bills, filtered the
        /// same way as GetBillKeyQuery; it returns nothing once those line items are deleted.
        /// </summary>
        private static StringBuilder GetLineItemKeyQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@" SELECT li.LineItemKey ");
            sb.Append(@" FROM Billing.Bill Bill INNER JOIN Billing.LineItem li ON Bill.Billkey = li.Billkey ");
            sb.Append(@" WHERE " + prov.Dialect.RenderUpperExpression("Bill.PostedFlag", "'N'") + " AND Billrunkey = @BillRunKey ");
            return sb;
        }

        private static StringBuilder GetAccountHistoricalUsageDetail_DeleteQuery(CDBProvider prov)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(" DELETE FROM BILLING.ACCTHISTUSAGEDETAIL WHERE ");
            sb.Append(" LINEITEM IN ( " + GetLineItemKeyQuery(prov) + " ) ");
            return sb;
        }
        #endregion


        /// <summary>
        /// Hides the base Context with a typed view; the getter casts with as, so it yields null
        /// when the base context is not a BillGenerationContext.
        /// </summary>
        public new BillGenerationContext Context
        {
            get
            {
                return base.Context as BillGenerationContext;
            }
            set
            {
                base.Context = value;
            }
        }
    }
}
