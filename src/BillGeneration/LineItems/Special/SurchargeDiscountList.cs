/*
 * Loads the surcharge and discount setups configured for one bill type and applies them to each
 * bill of that type. LoadSurcharges runs two queries with the same date and bill-type filters: one
 * returns the surcharge setups and the other the line item setups each surcharge applies on. It
 * joins the two by SURCHARGEKEY into SurchargeDiscount entries keyed by surcharge line item setup
 * key. ProcessSurchargeDiscount then sends the bill type's discount-penalty setup down the
 * deferred-penalty path. Every other entry goes through the condition formula, the base amount,
 * the value formula and the rate calculation, and ends as a SurchargeDiscountLineItem on the bill.
 * LoadSurcharges must run first, because the dictionary is empty until then.
 */
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Resources.RateTable;
using System;
using System.Collections.Generic;
using System.Data;

namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems.Special
{
    /// <summary>
    /// Keyed by surcharge line item setup key, so a setup appears at most once however many
    /// bill-type rows point to it.
    /// </summary>
    public class SurchargeDiscountList : Dictionary<int, SurchargeDiscount>
    {
        /// <summary>
        /// Every query and every bill processed takes its run dates, run type and user from this
        /// bill type's cloned bill run.
        /// </summary>
        private readonly Common.BillType _billType;
        public Common.BillType BillType { get { return _billType; } }

        public SurchargeDiscountList(Common.BillType billType)
        {
            _billType = billType;        
        }

        public Result LoadSurcharges()
        {
            var res = Result.Success;
            var surchargeSetups = GetBillTypeSurchargeDiscountSetups();
            // Any result other than exactly two tables is reported as an error and leaves the
            // dictionary unchanged.
            if (surchargeSetups != null && surchargeSetups.Tables.Count == 2)
            {
                var tData = surchargeSetups.Tables[0];
                var oData = surchargeSetups.Tables[1];
                foreach (DataRow row in tData.Rows)
                {
                    var s = new SurchargeDiscount(_billType)
                    {
                        SurchargeKey = Converter.CastToInt(row["SURCHARGEKEY"]),
                        SurchargeConditionFormulaKey = Converter.CastToInt(row["CONDITIONFORMULAKEY"]),
                        SurchargeLineItemSetupKey = Converter.CastToInt(row["SURCHARGELINEITEMSETUPKEY"])
                    };

                    // Every on-apply row is scanned for every setup row, and the rows with the
                    // same SURCHARGEKEY give the setups this surcharge is calculated on.
                    foreach (DataRow oRow in oData.Rows)
                    {
                        var surchargeKey = Converter.CastToInt(oRow["SURCHARGEKEY"]);
                        if (surchargeKey == s.SurchargeKey)
                        {
                            s.OnApplyLineItemSetups.Add(Converter.CastToInt(oRow["APPLYONLINEITEMSETUPKEY"]));
                        }
                    }

                    // Rows arrive in calculation order. When two bill-type rows share a surcharge
                    // setup, the first is kept with its own on-apply setups and the later one is
                    // dropped.
                    if (!ContainsKey(s.SurchargeLineItemSetupKey))
                    {
                        Add(s.SurchargeLineItemSetupKey, s);    
                    }
                    
                }
            }
            else
            {
                res += new Result(this, 1, ResultSeverity.Error, "Unable to get Surcharges information in LoadSurcharges().");
            }

            return res;
        }

        public Result ProcessSurchargeDiscount(Bill bill)
        {
            var res = Result.Success;

            // Every entry adds to the same result, and once that result has failed the loop stops,
            // so no further entries are applied to this bill.
            foreach (var sd in Values)
            {
                // The bill type's discount-penalty setup is not turned into a line item here and
                // only feeds the deferred-penalty base amount.
                if (bill.BillType.DiscountPenaltyLineItemSetupKey == sd.SurchargeLineItemSetupKey)
                {
                    res += CheckEarlyPaymentDeferredPenalty(bill, sd);                          
                }
                else
                {
                     res += CheckSurchargeDiscount(bill, sd);
                }

                if (res.HasFailed)
                {
                    break;
                }

            }

            return res;
        }

        /// <summary>
        /// Acts only for bill adjustment runs with the historical-amount feature switch on. The
        /// penalty type must not come from an account property. The value is loaded while it is
        /// still the decimal default; every bill gets its own base amount. Otherwise it returns
        /// success without touching the bill.
        /// </summary>
        private Result CheckEarlyPaymentDeferredPenalty(Common.Bill bill, SurchargeDiscount surchargeDiscount)
        {
            var res = Result.Success;
            if (res.IsSuccess && _billType.ClonedBillRun.RunType == BillRunType.BillAdjustment
                && BillGenerationContext.FeatureSwitches.IsActivated(BillingFeatureSwitches.CalculateAmountHistoricalBillAdjustment)
                && _billType.DiscountPenaltyType != DiscountPenaltyType.AccountProperty)
            {
                // The value is loaded onto the shared bill type once, so later bills of this type
                // keep it and only take their own base amount.
                if (_billType.DiscountPenaltyValue == NullDefault.DecimalDefault)
                    res += _billType.GetDiscountPenaltyValue(bill.Account);
                if (res.IsSuccess)
                {
                    // The base amount comes from GetAmountToSurcharge over this entry's on-apply
                    // setups, the same call CheckSurchargeDiscount uses for its base.
                    bill.DiscountPenaltyApplyLineItemAmount =
                        bill.GetAmountToSurcharge(surchargeDiscount.OnApplyLineItemSetups);
                }
            }
            return res;
        }

        private Result CheckSurchargeDiscount(Common.Bill bill, SurchargeDiscount surchargeDiscount)
        {
            var res =Result.Success;
            // Starts true, so an entry with no condition formula applies, and only a formula
            // evaluation can set it to false.
            var conditionSuccess = true;
            res += EvaluateConditionFormula(bill.Account, surchargeDiscount, ref conditionSuccess);

            if (res.IsSuccess)
            {
                if (conditionSuccess)
                {
                    decimal amountToSurcharge = bill.GetAmountToSurcharge(surchargeDiscount.OnApplyLineItemSetups);

                    // Nothing is generated when the base amount is not above the decimal default.
                    if (amountToSurcharge > NullDefault.DecimalDefault)
                    {
                        res += EvaluateValueFormula(bill, surchargeDiscount, ref amountToSurcharge);

                        // Checked again because the value formula replaces the amount, and a
                        // result not above the default cancels the line item.
                        if (amountToSurcharge > NullDefault.DecimalDefault)
                        {
                            res += GenerateSurchargeDiscountLineItem(bill, surchargeDiscount.SurchargeLineItemSetupKey, amountToSurcharge);
                        }
                    }
                }
            }

            return res;
        }

        private DataSet GetBillTypeSurchargeDiscountSetups()
        {
            var res = Result.Success;

            var surchargeData = new DataSet();
            var surchargeIncludedLineItems = new DataSet();


            // Both queries throw ResultException on a database failure, so res is still successful
            // whenever execution reaches the copy below.
            var setups = GetSurchargeDiscountLineItemSetups();
            
            res += GetOnApplySurchargeKeys(ref surchargeIncludedLineItems);
          
            if (res.IsSuccess)
            {
                surchargeData = new DataSet();
                try
                {
                    setups.Tables[0].TableName = "SurchargeLineItemSetups";
                    // Copies are added because a DataTable can belong to only one DataSet. The
                    // order, setups first and on-apply keys second, is what LoadSurcharges reads
                    // as Tables[0] and Tables[1].
                    surchargeData.Tables.Add(setups.Tables[0].Copy());
                    surchargeIncludedLineItems.Tables[0].TableName = "OnApplyLISKeys";
                    surchargeData.Tables.Add(surchargeIncludedLineItems.Tables[0].Copy());
                }
                catch (Exception ex)
                {
                    // A query result with no tables also ends up here, because Tables[0] then
                    // throws an index exception.
                    throw new ResultException(new Result(this, 2519999, ResultSeverity.Error, "Error occurred while copying datatables in GetBillTypeSurchargeSetups(). ", ex));
                }

            }

            return surchargeData;
        }

        private DataSet GetSurchargeDiscountLineItemSetups()
        {
            var res = Result.Success;

            var dbParams = new DBParameterCollection();
            DBParameter paramBillingFrom;

            // Final bill runs test validity against the bill generate date alone, while history
            // and adjustment runs use the billing period.
            switch (((int)((IBillRunBase)_billType.ClonedBillRun).RunType))
            {
                case ((int)BillRunType.FinalBillOrBillHistory):
                    dbParams.Add(new DBParameter("@BillRunToDate", _billType.ClonedBillRun.BillGenerateDate, DbType.DateTime));
                    dbParams.Add(new DBParameter("@BillRunFromDate", _billType.ClonedBillRun.BillGenerateDate, DbType.DateTime));
                    break;
                case (int)BillRunType.BillHistory:
                case (int)BillRunType.BillAdjustment:
                    dbParams.Add(new DBParameter("@BillRunToDate", ((IBillRunBase)_billType.ClonedBillRun).BillingPeriodToDate, DbType.DateTime));
                    dbParams.Add(new DBParameter("@BillRunFromDate", ((IBillRunBase)_billType.ClonedBillRun).BillingPeriodFromDate, DbType.DateTime));                
                    break;
            }

            // A setup qualifies when it is a surcharge or discount one-off option, took effect on
            // or before the run's end, and has an expiry expression on or after the run's start.
            // In other words, its validity overlaps the run's window.
            string query = " SELECT BillTypeLineItemSetup.BILLTYPELINEITEMSETUPKEY as SURCHARGEKEY, " +
                " LineItemSetup.LINEITEMSETUPKEY as SURCHARGELINEITEMSETUPKEY, LineItemSetup.CONDITIONFORMULAKEY " +
                " FROM BILLING.BILLTYPELINEITEMSETUP BillTypeLineItemSetup " +
                " INNER JOIN BILLING.LINEITEMSETUP LineItemSetup  ON LineItemSetup.LINEITEMSETUPKEY=BillTypeLineItemSetup.LINEITEMSETUPKEY " +
                " WHERE ( LineItemSetup.ONEOFFOPTIONINDICATOR=" + (int)LineItemSetupOneOffOption.Surcharge +
                " OR LineItemSetup.ONEOFFOPTIONINDICATOR=" + (int)LineItemSetupOneOffOption.Discount + " ) " +
                " AND LineItemSetup.EFFDATE<=@BillRunToDate AND " + 
                HelperMethods.GetNullFunc(_billType.ClonedBillRun.UserInfo.GetProvider().PlatformVendor, "EXPDATE", _billType.ClonedBillRun.BillingPeriodFromDate, "@BillingFrom", out paramBillingFrom) + " >= @BillRunFromDate ";
            // GetNullFunc returns the EXPDATE expression and hands back its @BillingFrom parameter
            // through the out argument, which has to be added for the query to have that value.
            dbParams.Add(paramBillingFrom);

            // Only this list's bill type's setups are loaded, also in a run over every bill type.
            if (_billType.BillTypeKey > 1)
            {
                dbParams.Add(new DBParameter("@BillTypeKey", _billType.BillTypeKey, DbType.Int32));
                query += " AND BillTypeLineItemSetup.BILLTYPEKEY=@BillTypeKey ";  
            }

            // Calculation order decides which row wins a duplicate setup key in LoadSurcharges.
            query += " ORDER BY BillTypeLineItemSetup.CALCULATIONORDER ";

            var s = new DataSet();

            // A failure throws instead of returning, so callers get either a filled DataSet or an
            // exception.
            res += DatabaseOperations.ExecuteSelectQuery(query, dbParams, _billType.ClonedBillRun.UserInfo, ref s);

            if (res.HasFailed)
            {
                throw new ResultException(res);
            }

            return s;
        }

        private Result GetOnApplySurchargeKeys(ref DataSet onApplyKey)
        {
            var res = Result.Success;
         
            var dbParams = new DBParameterCollection();

            DBParameter paramBillingFrom;

            // Uses the same run-type dates and filters as GetSurchargeDiscountLineItemSetups, and
            // LoadSurcharges ignores any on-apply row that has no setup row with the same
            // SURCHARGEKEY.
            switch (((int)((IBillRunBase)_billType.ClonedBillRun).RunType))
            {
                case ((int)BillRunType.FinalBillOrBillHistory):
                    dbParams.Add(new DBParameter("@BillRunToDate", _billType.ClonedBillRun.BillGenerateDate, DbType.DateTime));
                    dbParams.Add(new DBParameter("@BillRunFromDate", _billType.ClonedBillRun.BillGenerateDate, DbType.DateTime));
                    break;
                case (int)BillRunType.BillHistory:
                case (int)BillRunType.BillAdjustment:
                    dbParams.Add(new DBParameter("@BillRunToDate", ((IBillRunBase)_billType.ClonedBillRun).BillingPeriodToDate, DbType.DateTime));
                    dbParams.Add(new DBParameter("@BillRunFromDate", ((IBillRunBase)_billType.ClonedBillRun).BillingPeriodFromDate, DbType.DateTime));
                    break;
            }

            // Follows BILLTYPELINEITEM links from the surcharge's bill-type setup, as parent, to
            // each child bill-type setup, and returns the child's line item setup key as one the
            // surcharge applies on. A surcharge with no links yields no rows here and so gets an
            // empty on-apply set.
            string query = " SELECT BillTypeLineItemSetup.BILLTYPELINEITEMSETUPKEY as SURCHARGEKEY, " +
                " InnerBillTypeLineItemSetup.LINEITEMSETUPKEY as APPLYONLINEITEMSETUPKEY " +
                " FROM BILLING.BILLTYPELINEITEMSETUP BillTypeLineItemSetup " +
                " INNER JOIN BILLING.LINEITEMSETUP LineItemSetup ON LineItemSetup.LINEITEMSETUPKEY = BillTypeLineItemSetup.LINEITEMSETUPKEY " +
                " INNER JOIN BILLING.BILLTYPELINEITEM BillTypeLineItem ON BillTypeLineItem.PARENTKEY=BillTypeLineItemSetup.BILLTYPELINEITEMSETUPKEY " +
                " INNER JOIN BILLING.BILLTYPELINEITEMSETUP InnerBillTypeLineItemSetup ON InnerBillTypeLineItemSetup.BILLTYPELINEITEMSETUPKEY=BillTypeLineItem.CHILDKEY " +
                " WHERE ( LineItemSetup.ONEOFFOPTIONINDICATOR=" + (int)LineItemSetupOneOffOption.Surcharge +
                " OR LineItemSetup.ONEOFFOPTIONINDICATOR=" + (int)LineItemSetupOneOffOption.Discount + " ) " +
                " AND LineItemSetup.EFFDATE<=@BillRunToDate AND " +
                HelperMethods.GetNullFunc(_billType.ClonedBillRun.UserInfo.GetProvider().PlatformVendor, "LineItemSetup.EXPDATE", _billType.ClonedBillRun.BillingPeriodFromDate, "@BillingFrom", out paramBillingFrom) + " >= @BillRunFromDate ";
            dbParams.Add(paramBillingFrom);
            
            // With a bill type key of 1 or less no bill type filter is added, so rows from every
            // bill type are returned.
            if (_billType.BillTypeKey > 1)
            {
                dbParams.Add(new DBParameter("@BillTypeKey", _billType.BillTypeKey, DbType.Int32));
                query += " AND BillTypeLineItemSetup.BILLTYPEKEY=@BillTypeKey ";
            }

            query += " ORDER BY BillTypeLineItemSetup.CALCULATIONORDER ";

            res += DatabaseOperations.ExecuteSelectQuery(query, dbParams, _billType.ClonedBillRun.UserInfo, ref onApplyKey);
            
            if (res.HasFailed)
            {
                throw new ResultException(res);
            }

            return res;
        }

        private static Result EvaluateConditionFormula(Account account, SurchargeDiscount surchargeDiscount, ref bool conditionSuccessfull)
        {
            var res = Result.Success;
            // A key of 1 or less means there is no condition, and the flag is then left as the
            // caller set it.
            if (surchargeDiscount.SurchargeConditionFormulaKey > 1)
            {
                var p = account.GetAccountProxy();
                if (res.IsSuccess)
                {
                    res += ProcessHelper.EvaluateConditionFormula(surchargeDiscount.SurchargeConditionFormulaKey, p, out conditionSuccessfull);
                }
            }
            return res;
        }

        private Result EvaluateValueFormula(Common.Bill bill, SurchargeDiscount surchargeDiscount, ref decimal surchargeLineItemAmount)
        {
            var res = Result.Success;
            
            try
            {
                ILineItemSetup lineItemSetup;
                res += bill.BillType.LoadedLineItemSetups.TryGetValue(surchargeDiscount.SurchargeLineItemSetupKey, bill.AccessUser, out lineItemSetup).Assert();
                
                // A handler key of 1 or less means there is no value formula, and the base amount
                // passes through unchanged. Otherwise the handler receives the account proxy and
                // the amount as a double, and its return value replaces the amount.
                if (lineItemSetup.ValueFormula.HandlerKey > 1)
                {
                    // If the handler leaves returnValue untouched, the amount becomes 0.
                    object returnValue = 0;
                    ServerApplication.InvokeSpecificEvent(lineItemSetup.ValueFormula, bill.AccessUser, ref returnValue,
                        new object[] { bill.Account.GetAccountProxy(), Converter.CastToDouble(surchargeLineItemAmount) }).Assert();

                    surchargeLineItemAmount = Converter.ConvertToDecimal(returnValue);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the setup lookup or the formula call becomes an error result,
                // so the caller sees a failed result rather than an exception.
                res += new Result(2473016L, ResultSeverity.Error, ex.Message, ex);
            }
            return res;
        }

        private Result GenerateSurchargeDiscountLineItem(Common.Bill bill, int lineItemSetupKey, decimal amountToSurcharge)
        {
            var res = Result.Success;
            try
            {
                // Discounts use the same item type and Surcharge indicator, and differ only in the
                // sign of the amount and the bill's credit flag.
                var surchargeDiscountLineItem = new SurchargeDiscountLineItem(LineItemSetupTypeIndicator.Surcharge);
                var rate = NullDefault.DecimalDefault;

                var cacRuleDetailInsertQueries = new CalculationDetailParameters();

                ILineItemSetup lineItemSetup;
                var lineItemGeneratedTo = NullDefault.DateTimeDefault;
                // History and adjustment runs calculate as of the bill's from date, while other
                // runs pass the date default.
                switch ((int)((IBillRunBase)bill.BillType.ClonedBillRun).RunType)
                {
                    case (int)BillRunType.BillHistory:
                    case (int)BillRunType.BillAdjustment:
                        lineItemGeneratedTo = bill.BillFromDate;
                        break;
                }

                res += bill.BillType.LoadedLineItemSetups.TryGetValue(lineItemSetupKey, bill.AccessUser, out lineItemSetup);
                
                if (res.IsSuccess)
                {
                    // The calculation fills rate and the calculation-detail parameter sets, with
                    // the base amount passed as a double.
                    res += lineItemSetup.CalculateAccountChargeAmount(BillGenerationContext.RateTableData,
                        lineItemGeneratedTo,
                        bill.Account.AccountKey,
                        bill.Account.GetAccountProxy(),
                        (double)amountToSurcharge, "", ref cacRuleDetailInsertQueries, ref rate);
                }

                if (res.IsSuccess)
                {
                    surchargeDiscountLineItem.Bill = bill;
                    surchargeDiscountLineItem.LineItemSetupKey = lineItemSetupKey;
                    // Math.Round rounds midpoints to even, so a rate of 0.1 on 12.25 gives 1.225,
                    // which is stored as 1.22.
                    surchargeDiscountLineItem.Amount = Math.Round(rate * amountToSurcharge, 2);

                    res += surchargeDiscountLineItem.GetPrincipalPenaltyPayOrders(bill);

                    if (res.IsSuccess)
                    {
                        surchargeDiscountLineItem.PrintText = lineItemSetup.PrintText;
                        // These parameter sets become the calculation-detail rows the line item
                        // inserts after it is saved.
                        surchargeDiscountLineItem.CalcDetailInsertQueries = cacRuleDetailInsertQueries;

                        if (lineItemSetup.OneOffTypeIndicator == LineItemSetupOneOffOption.Discount)
                        {
                            bill.HasCredit = true;                          
                            // A discount is stored as a negative amount, so 6.17 becomes -6.17,
                            // and the bill is flagged as carrying a credit.
                            surchargeDiscountLineItem.Amount *= new decimal(-1);
                        } 

                        // The line item joins the bill only when the setup lookup, the calculation
                        // and the pay-order lookup have all succeeded.
                        bill.LineItemList.Add(surchargeDiscountLineItem);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception is reported as an error result, which makes
                // ProcessSurchargeDiscount stop its loop for this bill.
                res += new Result(this, 2L, ResultSeverity.Error, "Error occurred while generating Surcharge LineItem in ProcessSurcharge().", ex);
            }
            return res;
        }

    }    
}
