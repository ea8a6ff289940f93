/*
 * Builds a surcharge or discount line item from a calculated amount rather than from account
 * activity, and writes its calculation detail and rate rows once the line item itself is saved.
 * SurchargeDiscountList sets Bill, LineItemSetupKey, Amount, PrintText and CalcDetailInsertQueries
 * on it and calls GetPrincipalPenaltyPayOrders before adding it to the bill. After the save,
 * PostLineItemSave queues one calculation-detail insert for each non-empty parameter set on a
 * shared insert builder. When that builder runs, each inserted key is stored in the owning line
 * item's CalculationDetailKeys, and each line item reported as successful then builds one
 * line-item-rate insert per key.
 */
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Core.Business;
using Welririx.Core.Data.StmtHandler.SqlBuilder;
using Welririx.Resources.RateTable;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems.Special
{
    public class SurchargeDiscountLineItem : BaseLineItem
    {
        /// <summary>
        /// Holds DBParameterCollection entries, one per calculation-detail row to insert, and is
        /// cleared once they are queued in CreateSurchargeLineItemRates.
        /// </summary>
        public ArrayList CalcDetailInsertQueries { get; set; }

        protected override bool CanPostSave { get { return true; } }

        public SurchargeDiscountLineItem(LineItemSetupTypeIndicator typeIndicator)
        {
            TypeIndicator = typeIndicator;
            IsPaid = false;
            // Starts as an empty collection, so the post-save step has nothing to queue unless the
            // generator replaces it.
            CalcDetailInsertQueries = new CalculationDetailParameters();
        }

        public override Result ProcessAccountActivity(DataRow accountActivityRow, Common.Bill bill)
        {
            // Surcharge line items are not built from account activity rows, so any such call is
            // reported as an error result instead of throwing.
            return new Result(this, 2519999, ResultSeverity.Error, "ProcessAccountActivity method is not supported in SurchargeLineItem.");
        }

        public Result GetPrincipalPenaltyPayOrders(Common.Bill bill)
        {
            var res = Result.Success;

            // LineItemSetupKey must be set before this call, because it selects the entry in
            // LoadedLineItemSetups.
            var _bts = bill.BillType.LoadedLineItemSetups[LineItemSetupKey].BillTypeLineItemSetups;

            if (_bts != null)
            {
                var cnt = _bts.Count;
                for (int i = 0; i < cnt; i++)
                {
                    var billTypeLineItemSetup = (IBillTypeLineItemSetup)_bts[i];
                    // Only the first entry that matches both this bill's type and this setup
                    // supplies the print, principal and penalty pay orders. If none matches, the
                    // three values keep what they were and the result is still success.
                    if (billTypeLineItemSetup.BillType.BillTypeKey == bill.BillType.BillTypeKey &&
                        billTypeLineItemSetup.LineItemSetup.LineItemSetupKey == LineItemSetupKey)
                    {
                        PrintOrder = billTypeLineItemSetup.PrintOrder;
                        PrincipalPayOrder = billTypeLineItemSetup.PrincipalPayOrder;
                        PenaltyPayOrder = billTypeLineItemSetup.PenaltyPayOrder;
                        break;
                    }
                }
            }
            else
            {
                res += new Result(this, 0, ResultSeverity.Error, "BillTypeLineItemSetupCollection object is null in GetPrincipalPenaltyPayOrders().");
            }
            return res;
        } 

        public override Result SaveAccountActivities()
        {
            // Nothing from account activity is stored for this item, so there is nothing to save
            // here.
            return Result.Success;
        }

        protected override Result PostLineItemSave()
        {
            return CreateSurchargeLineItemRates();
        }

        private Result CreateSurchargeLineItemRates()
        {
            var resAccount = Result.Success;
            ITableInfoSqlBuilder currBuilder;

            // The calculation-detail insert builder is shared: an existing one is reused and these
            // rows join its pending batch. The handlers below are attached only when the builder
            // is first created, so each is registered once.
            currBuilder = BuilderService.GetCreateBuilderFor<ICalculationDetail>();

            if (currBuilder == null)
            {
                currBuilder = BuilderService.CreateInsertBuilderFor<ICalculationDetail>();

                // Each key returned for an inserted row is added to the line item that row was
                // associated with, and this is the list CreateLineItemRates later walks.
                currBuilder.SetPkBindDelegate((li, key) => ((BaseLineItem) li).CalculationDetailKeys.Add(Converter.ConvertToInt64(key)));
                currBuilder.AfterExecution+=delegate(object source, SqlBuilderExecutionResultArgs args)
                {
                    // Distinct keeps a line item with several failing rows from being logged and
                    // failed more than once.
                    var lineItem =
                        from resErr in args.GetResultFailures<BaseLineItem>().Distinct()
                        select resErr;

                    foreach (var errLineItem in lineItem)
                    {

                        ProcessLog.Publish(ProcessLog.BillRunLog,
                            "Unable to create/update bill for " + errLineItem.AssociatedObject.Bill.Account.AccountNumber +
                            " due to an update/insert failure");

                        // The whole bill is marked as failed, not only this line item.
                        BillGenerationContext.AddFailedBill(errLineItem.AssociatedObject.Bill, errLineItem.FailedResult);
                    }
                    {
                        // Only line items reported as successful get rate rows, one per stored
                        // calculation-detail key.
                        var set = from li in args.GetSuccessfulObjects<BaseLineItem>().Distinct() select li;
                        foreach (var li in set)
                        {
                            resAccount += li.CreateLineItemRates();
                        }
                    }

                };
            }

            for (int i = 0; i < CalcDetailInsertQueries.Count; i++)
            {
                var parameters = (DBParameterCollection)CalcDetailInsertQueries[i];

                // An empty parameter set adds no row.
                if (parameters.Count > 0)
                {
                    // Each non-empty set becomes one row tied to this line item, so the key bound
                    // after execution lands in this item's CalculationDetailKeys.
                    currBuilder.AssociateWith(this);
                    // CALCULATIONTABLE is fixed at 1 for every row, and the other columns come
                    // from the parameter set.
                    currBuilder.SetValueFor("CALCULATIONTABLE", 1, typeof (int));

                    foreach (var dbParameter in parameters)
                    {
                        // The column name is the parameter name minus its first character, so
                        // "@RATE" becomes "RATE", and the DbType is mapped to the matching .NET
                        // type.
                        currBuilder.SetValueFor(dbParameter.ParameterName.Remove(0, 1), dbParameter.Value,
                            TypeConverter.ToNetType(dbParameter.DbType));
                    }
                }
            }
                
            // Clearing after queueing keeps a later pass from queueing the same rows a second
            // time.
            CalcDetailInsertQueries.Clear();
            return resAccount;
        }

        protected internal override Result CreateLineItemRates()
        {
            Result res = Result.Success;
            
            // Every key is tried even after one fails, and all the results are summed.
            foreach (var calcDetailKey in CalculationDetailKeys)
            {
                res += CreateLineItemRate(calcDetailKey);
            }
            
            return res;
        }

        private Result CreateLineItemRate(long calcDetailKey)
        {
            Result res = Result.Success;

            var sqlBuilder = BuilderService.CreateInsertBuilderFor<ILineItemRate>();

            // The account, line item, bill run, user and calculation-detail key come from this
            // item and its bill. The other key columns are set to 1, and the fixed-charge columns
            // get the date default or 0.
            sqlBuilder.SetValueFor("ACCOUNTKEY", Bill.Account.AccountKey, typeof(int))
                .SetValueFor("ACCOUNTSERVICEKEY", 1, typeof(int))
                .SetValueFor("ONEOFFCHARGEKEY", 1, typeof(int))
                .SetValueFor("DEPOSITCHARGEKEY", 1, typeof(int))
                .SetValueFor("LINEITEMKEY", LineItemKey, typeof(long))
                .SetValueFor("BILLRUNKEY", ((IBillRunBase)Bill.BillType.ClonedBillRun).BillRunKey, typeof (int))
                .SetValueFor("ADDBY", ((IAccessUserBase)Bill.AccessUser).UserName, typeof(string))
                .SetValueFor("FIXEDCHGTODATE", NullDefault.DateTimeDefault, typeof (DateTime))
                .SetValueFor("FIXEDCHGFROMDATE", NullDefault.DateTimeDefault, typeof(DateTime))
                .SetValueFor("FIXEDCHGPERIODSINYEAR", 0, typeof (int))
                .SetValueFor("FIXEDCHGCHARGEDAYS", 0, typeof (int))
                .SetValueFor("FIXEDCHGPERIODDAYS", 0, typeof (int))
                .SetValueFor("FIXEDCHGNUMBERPERIODS", 0, typeof (int))
                .SetValueFor("FIXEDCHGRATEPERPERIOD", 0, typeof (int))
                .SetValueFor("ADDRESSSERVICEKEY", 1, typeof (int))
                .SetValueFor("CALCULATIONDETAILKEY", calcDetailKey, typeof(long));

            return res;
        }

    }
}
