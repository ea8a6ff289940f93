/*
 * Builds a list of bills one account at a time from rows of new-bill data, then processes them as
 * a batch. Load reads the bill type and previous-bill fields from the first row, reuses a listed
 * bill with the same account and bill type or creates one, fills in dates, loads its activities
 * and adds it when it qualifies. GetPreviousBillKey may query the database when the run covers all
 * bill types. ProcessBills later stamps each bill with the batch identifier, processes it and
 * drops the bills whose own processing failed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Common
{
    public class BillList : List<Bill>
    {
        public Result Load(IBillRun clonedBillRun, DataTable newBills, Account account, DataSet meterReadings)
        {
            var result = Result.Success;

            #region Bill

            // Only the first row is read for the bill type and previous-bill fields, so newBills
            // must hold at least one row or the indexer throws.
            var billTypeKey = Converter.CastToInt(newBills.Rows[0]["BillTypeKey"]);

            var newBill = new Bill(BillGenerationContext.GetBillType(billTypeKey, clonedBillRun), account);

            // On an empty list DefaultIfEmpty supplies newBill as the only candidate; on a
            // non-empty list with no match the result is null and the next line falls back to
            // newBill.
            var billToBeAdded =
                                this.DefaultIfEmpty(newBill).FirstOrDefault(b => b.Account.AccountKey == account.AccountKey &&
                                                                            b.BillType.BillTypeKey == billTypeKey);
            if (null == billToBeAdded) billToBeAdded = newBill;

            // The key comes back as at least 1, which lines up with the rule below that a key of 1
            // or less means no stored bill.
            billToBeAdded.PreviousBillKey = BillList.GetPreviousBillKey(clonedBillRun, newBills, billToBeAdded);

            billToBeAdded.LastCycleBillsToDate = HelperMethods.ParseDateTimeValue(newBills.Rows[0]["PreviousBillToDate"]);

            // Service stop date and latest reading are set only on generation runs; the reading is
            // scanned only for dynamic billing or a cancel-rebill.
            if (clonedBillRun.RunType == BillRunType.Generation)
            {
                billToBeAdded.LatestServiceStopDate =
                HelperMethods.ParseDateTimeValue(newBills.Rows[0]["LatestServiceDate"]);

                if (billToBeAdded.UseDynamicBilling || clonedBillRun.IsCancelReBill)
                {
                    billToBeAdded.LatestReadyToBillReading = GetLatestReadyToBillReading(meterReadings, account);
                }
            }

            #endregion

            // A failed activity load blocks the add below, but the recalculation key update still
            // runs.
            result += billToBeAdded.LoadActivities(clonedBillRun, newBills, meterReadings);

            // The bill is added only when it holds unprocessed activity and has no stored key (key
            // 1 or less). A reused bill that is already listed is not added a second time.
            if (result.IsSuccess && billToBeAdded.UnprocessedActivities.Count > 0 && billToBeAdded.BillKey <= 1 && !Contains(billToBeAdded))
            {
                Add(billToBeAdded);
            }

            // A recalculation updates the run's bill that the earlier activities are tied to.
            if (clonedBillRun.IsReCalculate)
                billToBeAdded.BillKey = newBills.Rows.Cast<DataRow>().Select(row => Converter.CastToInt(row["BillKey"]))
                    .Where(key => key > 1).DefaultIfEmpty(billToBeAdded.BillKey).Max();

            // For a recalculation the key was set to the largest BillKey above 1 among all rows,
            // e.g. keys 0, 1 and 57 give 57; with none above 1 the bill keeps its own key.
            return result;
        }

        /// <summary>
        /// Starts from the first row's PreviousBillKey and, when the run's bill type key is 1 or
        /// less, replaces it with the highest non-interim, non-reversed bill key for this account
        /// and bill type.
        /// </summary>
        private static int GetPreviousBillKey(IBillRun clonedBillRun, DataTable newBills, Bill bill)
        {
            var previousBillKey = Converter.CastToInt(newBills.Rows[0]["PreviousBillKey"]); //If the bill has no previous bills for this billtype

            if (clonedBillRun.BillType.BillTypeKey <= 1) //If all bill types are fetched
            {
                #region SQL

                var provider = clonedBillRun.GetProvider();

                var parameters = new DBParameterCollection
                                     {
                                         new DBParameter("@AccountKey", bill.Account.AccountKey, DbType.Int32),
                                         new DBParameter("@BillTypeKey", bill.BillType.BillTypeKey, DbType.Int32) 
                                     };

                DataSet ds = new DataSet();
                Result result = Result.Success;

                var qr = "SELECT MAX(BILLKEY) FROM BILLING.BILL WHERE ACCOUNTKEY = @AccountKey AND ";
                qr += "BILLTYPEKEY = @BillTypeKey AND ";
                // The flag tests are rendered through the provider's dialect rather than written
                // as literal SQL.
                qr += provider.Dialect.RenderUpperExpression("INTERIMFLAG", "'N'");
                qr += " AND ";
                qr += provider.Dialect.RenderUpperExpression("REVERSEFLAG", "'N'");

                result += DatabaseOperations.ExecuteSelectQuery(qr, parameters, clonedBillRun.UserInfo, ref ds);
                // A query failure is thrown rather than returned, so it surfaces as an exception
                // from Load.
                if (result.HasFailed)
                    throw new ResultException(result);
                if (1 == ds.Tables[0].Rows.Count) previousBillKey = Converter.CastToInt(ds.Tables[0].Rows[0][0]);

                #endregion
            }

            // Zero or negative keys map to 1, e.g. 0 or -1 both give 1.
            return previousBillKey <= 0 ? 1 : previousBillKey;
        }

        /// <summary>
        /// Removal waits until after the loop because removing from a List while enumerating it
        /// with foreach throws.
        /// </summary>
        public Result ProcessBills(int batchIdentifier)
        {
            var result = Result.Success;

            var billsToBeRemoved = new List<Bill>();

            foreach (var bill in this)
            {
                if (null == bill) continue;
                bill.BatchIdentifier = batchIdentifier;
                var billResult = bill.ProcessEachBill();
                result += billResult;
                // Failures add up in the overall result, but only a bill whose own processing
                // failed is marked for removal.
                if (billResult.HasFailed) billsToBeRemoved.Add(bill);
            }

            //Clean up: Remove the faulty bills from the bill collection.
            billsToBeRemoved.ForEach(x => Remove(x));

            return result;
        }

        /// <summary>
        /// Scans every readings table except the unmetered one and those without READDTTM, keeps
        /// the account's rows and returns the latest READDTTM that holds a DateTime; with none it
        /// returns NullDefault.DateTimeDefault.
        /// </summary>
        private DateTime GetLatestReadyToBillReading(DataSet meterReadings, Account account)
        {
            var latestReadDateTime = NullDefault.DateTimeDefault;
            // Gives a DataTable filter such as "ACCOUNTKEY = 123".
            var filterExpression = string.Concat("ACCOUNTKEY = ", account.AccountKey);
            foreach (DataTable dataTable in meterReadings.Tables)
            {
                if (dataTable.TableName == ServiceDefinitionAssetType.UnMetered.ToString() || !dataTable.Columns.Contains("READDTTM")) continue;

                // filter only meter readings for the account in iteration
                var readingsForAccount = dataTable.Select(filterExpression);
                if (readingsForAccount.Length <= 0) continue;

                // set the max read date time for billing
                foreach (DataRow readingsRow in readingsForAccount)
                    if (readingsRow["READDTTM"] is DateTime && Converter.CastToDateTime(readingsRow["READDTTM"]) > latestReadDateTime)
                        latestReadDateTime = Converter.CastToDateTime(readingsRow["READDTTM"]);
            }

            return latestReadDateTime;
        }       
    }
}
