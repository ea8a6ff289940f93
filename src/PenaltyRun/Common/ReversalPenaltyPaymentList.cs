/*
 * Reverses penalty payments one at a time through the payment component. SaveReversePayments
 * builds the table schema once. For each item it loads the payment by key, puts a single row
 * describing the item into the table, and hands the table to ReversePenaltyPayment. After a
 * successful call, the payment and the table rows are cleared so the next item starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Common
{
    public class ReversalPenaltyPaymentList : List<ReversalPenaltyPayment>
    {
        #region Public  Methods

        public Result SaveReversePayments(IPenalty clonedPenalty)
        {
            Result result = Result.Success;
            DataTable paymentTransactions = new DataTable();
            // CreateDataTable always reports success. The first ReversePenaltyPayment call
            // overwrites this result, so for an empty list this success is what gets returned.
            result += CreateDataTable(ref paymentTransactions);

            // One payment component serves every item. Setting PaymentKey and calling LoadByKey
            // switches it to the item's payment, and Clear at the end of the loop resets it.
            IPayment payment = ServerApplication.NewComponent<IPayment>(clonedPenalty.UserInfo);
            DataRow row;

            foreach (ReversalPenaltyPayment item in this)
            {
                payment.PaymentKey = item.Payment;
                payment.LoadByKey();
                row = paymentTransactions.NewRow();
                row["PayKey"] = item.Payment;
                row["AccountKey"] = item.ReversalLineItem.Bill.Account.AccountKey;
                row["BillTypeKey"] = item.ReversalLineItem.Bill.BillType.BillTypeKey;
                row["BillKey"] = item.ReversalLineItem.Bill.BillKey;
                row["LineItemKey"] = item.ReversalLineItem.LineItemKey;
                row["OneoffChargeKey"] = item.OneoffCharge;
                row["AppFeeKey"] = item.AppFee;
                row["DebitAdjustmentKey"] = item.DebitAdjustment;
                row["DepositDebitAdjustmentKey"] = item.DepositDebitAdjustment;
                row["DepositChargeKey"] = item.DepositCharge;
                row["TranDesig"] = item.TransactionDesignator;
                row["TranType"] = item.TransactionType;
                row["TransactionAmount"] = item.TransactionAmount;
                row["TransactionNumber"] = item.TransactionNumber;
                row["RefTransactionNumber"] = item.RefTransactionNumber;
                row["TableType"] = item.TableType;
                // Every row starts with IsReversalProcessed set to N.
                row["IsReversalProcessed"] = "N";
                paymentTransactions.Rows.Add(row);
                // AcceptChanges commits the pending rows, including the new row just added to the
                // table, so the table that gets passed holds that row.
                paymentTransactions.AcceptChanges();
                // The result is assigned, not added. After the loop it holds the outcome of the
                // last call, plus the error added below if that call failed.
                result = payment.ReversePenaltyPayment(NullDefault.DateTimeDefault, ref paymentTransactions);
                if (result.HasFailed)
                {
                    result += new Result(this, 1810018, ResultSeverity.Error,
                                         "Error occurred in SaveReversePayments()." + result.Description);
                    // On failure the loop exits before the Clear calls, leaving the payment and
                    // the row in place.
                    break;
                }
                payment.Clear();
                // Clearing the rows keeps the table to one row per call.
                paymentTransactions.Clear();
            }
            return result;
        }

        /// <summary>
        /// Adds seventeen columns to the table passed in. Their names and types must match what
        /// SaveReversePayments writes, such as TransactionAmount as Double for the double property.
        /// </summary>
        private Result CreateDataTable(ref DataTable paymentTransactions)
        {
            Result result = Result.Success;

            DataColumn payKey = new DataColumn("PayKey", Type.GetType("System.Int32"));
            paymentTransactions.Columns.Add(payKey);

            DataColumn accountKey = new DataColumn("AccountKey", Type.GetType("System.Int32"));
            paymentTransactions.Columns.Add(accountKey);

            DataColumn BillTypeKey = new DataColumn("BillTypeKey", Type.GetType("System.Int32"));
            paymentTransactions.Columns.Add(BillTypeKey);

            DataColumn BillKey = new DataColumn("BillKey", Type.GetType("System.Int32"));
            paymentTransactions.Columns.Add(BillKey);

            // Int64, unlike the other key columns, to hold the long line item key.
            DataColumn LineItemKey = new DataColumn("LineItemKey", Type.GetType("System.Int64"));
            paymentTransactions.Columns.Add(LineItemKey);

            DataColumn OneoffChargeKey = new DataColumn("OneoffChargeKey", Type.GetType("System.Int32"));
            paymentTransactions.Columns.Add(OneoffChargeKey);

            DataColumn AppFeeKey = new DataColumn("AppFeeKey", Type.GetType("System.Int32"));
            paymentTransactions.Columns.Add(AppFeeKey);

            DataColumn DebitAdjustmentKey = new DataColumn("DebitAdjustmentKey", Type.GetType("System.Int32"));
            paymentTransactions.Columns.Add(DebitAdjustmentKey);

            DataColumn DepositDebitAdjustmentKey = new DataColumn("DepositDebitAdjustmentKey", Type.GetType("System.Int32"));
            paymentTransactions.Columns.Add(DepositDebitAdjustmentKey);

            DataColumn DepositChargeKey = new DataColumn("DepositChargeKey", Type.GetType("System.Int32"));
            paymentTransactions.Columns.Add(DepositChargeKey);

            // TranDesig and TranType are Int32 columns; each row stores the enum values in them
            // directly.
            DataColumn TranDesig = new DataColumn("TranDesig", Type.GetType("System.Int32"));
            paymentTransactions.Columns.Add(TranDesig);

            DataColumn TranType = new DataColumn("TranType", Type.GetType("System.Int32"));
            paymentTransactions.Columns.Add(TranType);

            DataColumn TransactionAmount = new DataColumn("TransactionAmount", Type.GetType("System.Double"));
            paymentTransactions.Columns.Add(TransactionAmount);

            DataColumn TransactionNumber = new DataColumn("TransactionNumber", Type.GetType("System.Int64"));
            paymentTransactions.Columns.Add(TransactionNumber);

            DataColumn RefTransactionNumber = new DataColumn("RefTransactionNumber", Type.GetType("System.Int64"));
            paymentTransactions.Columns.Add(RefTransactionNumber);


            DataColumn TableType = new DataColumn("TableType", Type.GetType("System.String"));
            paymentTransactions.Columns.Add(TableType);

            DataColumn IsReversalProcessed = new DataColumn("IsReversalProcessed", Type.GetType("System.String"));
            paymentTransactions.Columns.Add(IsReversalProcessed);

            return result;
        } 

        #endregion
    }
}
