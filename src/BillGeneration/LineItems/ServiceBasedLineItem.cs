/*
 * Turns one account-activity row into a service-based bill line item whose charge comes from the
 * rate-table calculation of an account service, then saves the line item's calculation records in
 * a chained order. ProcessAccountActivity must run first. It binds the account service and copies
 * its calculation detail parameters, usage and amount onto the line item, which SaveLineItem and
 * PostLineItemSave read later. After the line item is saved, calculation table rows are queued.
 * Their insert callback binds the generated keys and queues calculation detail rows, and the
 * detail insert callback in turn queues line item rate rows keyed by the new detail keys.
 */
namespace Welririx.Billing.BatchProcesses.BillGeneration.LineItems
{
    using System;
    using System.Data;
    using System.Linq;
    using Welririx.Billing.BatchProcesses.BillGeneration.Common;
    using Welririx.Billing.BillingCommon;
    using Welririx.Core;
    using Welririx.Core.Business;
    using Welririx.Core.Data;
    using Welririx.Core.Data.StmtHandler.SqlBuilder;
    using Welririx.Resources.RateTable;
    using Services;
    using Utility;

    /// <summary>
    /// Represents an on-going charge that will use rate tables to calculate its charge.
    /// </summary>
    public class ServiceBasedLineItem : BaseLineItem
    {
        #region Fields

        /// <summary>
        /// Temporary Account Service object.
        /// </summary>
        private AccountService _accountService;

        #endregion

        #region Properties

        /// <summary>
        /// Holds one DBParameterCollection per calculation detail row, taken from the account
        /// service in ProcessAccountActivity. On the negative-consumption path, its order must
        /// match CalculationDetailKeys, because CreateLineItemRates pairs the two by index.
        /// </summary>
        internal System.Collections.ArrayList CalcDetailInsertParams { get; set; }

        /// <summary>
        /// Total billable usage reported by the account service after its calculation.
        /// </summary>
        public double LineItemUsage { get; set; }

        /// <summary>
        /// Line item usage units from the account service; SaveLineItem writes this value as the
        /// line item units.
        /// </summary>
        public double LineItemUsageUnits { get; set; }

        protected override bool CanPostSave
        {
            // Returns true in this class, which lets CreateTableCalculations and the calculation
            // table callback go on to create calculation details.
            get { return true; }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Set once the last negative-consumption rate parameter set has been queued, so later
        /// CreateLineItemRates calls use the one-rate-per-detail-key path.
        /// </summary>
        private bool _isNegativeConDone = NullDefault.BoolDefault;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the ServiceBasedLineItem class.
        /// </summary>
        /// <param name="typeIndicator">A LineItemType that indicates the line item type.</param>
        public ServiceBasedLineItem(LineItemSetupTypeIndicator typeIndicator)
        {
            this.TypeIndicator = typeIndicator;
            this.IsPaid = false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Process AccountActivity object
        /// </summary>
        /// <param name="accountActivityRow">AccountActivity object</param>
        /// <param name="bill">Bill object</param>
        /// <returns>Result object</returns>
        public override Result ProcessAccountActivity(DataRow accountActivityRow, Bill bill)
        {
            var res = Result.Success;
            this.Bill = bill;
            ILineItemSetup lineItemSetup;
            // Both keys come from the activity row itself.
            int lineItemSetupKey = Converter.CastToInt(accountActivityRow["LineItemSetupKey"]);
            int accountServiceKey = Converter.CastToInt(accountActivityRow["AccountServiceKey"]);

            try
            {
                // Looks up the line item setup cached on the bill type; if the lookup fails, res
                // is left failed and nothing below runs.
                res += bill.BillType.LoadedLineItemSetups.TryGetValue(lineItemSetupKey, bill.AccessUser,
                    out lineItemSetup);

                // An account service key of 1 or less binds no account service, and the method
                // returns only the lookup result. SaveLineItem and PostLineItemSave need the
                // account service bound here.
                if (res.IsSuccess && accountServiceKey > 1)
                {
                    //assign the temporary account service
                    this._accountService = bill.Account.Services.GetByUniqueKey(accountServiceKey, lineItemSetupKey);

                    //calculate the charges
                    res += bill.Account.ProcessAccountActivity(lineItemSetupKey, accountActivityRow, bill,
                        accountServiceKey);
                    // The values read below come from the account service bound above, after the
                    // account-level calculation.
                    if (res.IsSuccess)
                    {
                        // Key of the form AccountServiceKey:LineItemSetupKey; for example, service
                        // 42 with setup 7 gives "42:7". It is used to find this line item in the
                        // bill's list.
                        string uniqueKey = this._accountService.AccountServiceKey
                                           + ":"
                                           + lineItemSetup.LineItemSetupKey;
                        res += base.GenerateLineItemDetails(accountActivityRow, this);

                        //configure the line item
                        if (res.IsSuccess)
                        {
                            // Copies the detail parameters into a new list owned by this line
                            // item, then empties the account service's list, so the rows now live
                            // only on the line item.
                            this.CalcDetailInsertParams = new CalculationDetailParameters();
                            this.CalcDetailInsertParams.AddRange(this._accountService.CalcDetailParams);
                            this._accountService.CalcDetailParams.Clear();
                            this.LineItemUsage = this._accountService.TotalBillableUsage;
                            this.LineItemUsageUnits = this._accountService.LineItemUsage;
                            this.Amount = this._accountService.LineItemAmount;
                            // The minimum-charge flag is assigned to the bill, replacing whatever
                            // an earlier line item set there.
                            this.Bill.IsMinimumChargeApplied = this._accountService.MinChargeApplied;
                        }

                        if (res.IsSuccess)
                        {
                            //update the existing Line Item object
                            this.UpdateLineItemDetailsInList(uniqueKey, this);
                        }
                    }

                    else
                    {
                        // A failed calculation is turned into success when it carries either code
                        // that EvaluateRateTableResult checks. In that case the line item gets no
                        // amount and no list update.
                        res = this.EvaluateRateTableResult(res);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are appended as a critical result rather than thrown, so the caller
                // sees them only through the returned Result.
                res = res
                      + new Result(this
                          , 2519999
                          , ResultSeverity.Critical
                          , "System exception occurred in ServiceBasedLineItem::ProcessAccountActivity() "
                            + "creating " + this.PrintText
                            + " with key " + this.LineItemSetupKey
                          , ex);
            }

            return res;
        }

        /// <summary>
        /// Evaluate if the rate table Result can be ignored or is critical.
        /// </summary>
        /// <param name="resAccount">Result of rate table calc</param>
        /// <returns>Result</returns>
        private Result EvaluateRateTableResult(Result resAccount)
        {
            //Omit line item where code == 999999
            if (resAccount.Where(x => x.Code == 999999).Count() > 0)
            {
                // Any entry with this code, even next to other failures, causes the whole result
                // to be replaced by Success after logging.
                ProcessLog.Publish(this,
                    string.Format(
                        "Account# {0}: Line Item (code={1}) is quantity based, but the account has no quantity set. Line item omitted from bill.",
                        this._accountService.Account.AccountNumber, this._accountService.LineItemSetup.Code));
                resAccount = Result.Success;
            }
            //Omit line item where code == 2073993
            if (resAccount.Where(x => x.Code == 2073993).Count() > 0)
            {
                // Checked after the first code, so a result already reset above no longer carries
                // it; the same log-and-succeed handling applies.
                ProcessLog.Publish(this,
                    string.Format(
                        "Account# {0}: Line Item (code={1}) is service based but detected 0 service days during rate processing. Line item omitted from bill.",
                        this._accountService.Account.AccountNumber, this._accountService.LineItemSetup.Code));
                resAccount = Result.Success;
            }

            return resAccount;
        }

        public override Result SaveLineItem()
        {
            // Copies the account service's figures into the base fields just before the base save
            // writes them, so a bound account service is required.
            this._lineItemUnits = this._accountService.LineItemUsage;
            this._billableUsage = this._accountService.TotalBillableUsage;

            this._accountServiceKey = this._accountService.AccountServiceKey;
            return base.SaveLineItem();
        }

        protected override Result PostLineItemSave()
        {
            Result res = Result.Success;

            res += base.PostLineItemSave();

            if (res.IsSuccess)
            {
                // Each step runs only if the previous one succeeded. Calculation tables come first
                // because calculation details take their CALCULATIONTABLE value from the table
                // keys.
                res += CreateTableCalculations();
            }

            if (res.IsSuccess)
            {
                // The account service is saved last, against the key of the line item that was
                // just saved.
                res += this._accountService.Save(this.lineItemKey, Bill);
            }

            return res;
        }

        private Result CreateCalculationDetails()
        {
            var res = Result.Success;

            // The calculation detail insert builder is shared. Its callbacks are attached only on
            // the path that creates it, and they handle every line item queued on it.
            ITableInfoSqlBuilder builder = BuilderService.GetCreateBuilderFor<ICalculationDetail>();

            if (builder == null)
            {
                builder = BuilderService.CreateInsertBuilderFor<ICalculationDetail>();
                // Each generated key is appended to the owning line item's CalculationDetailKeys
                // in the order the keys are bound.
                builder.SetPkBindDelegate((li, key) =>
                {
                    ((BaseLineItem) li).CalculationDetailKeys.Add(Converter.ConvertToInt64(key));
                });
                // Bills whose detail rows failed are logged and marked failed. Line items whose
                // rows succeeded go on to create their line item rates with the new keys.
                builder.AfterExecution += (source, args) =>
                {
                    foreach (
                        AssociatedObjectResult<BaseLineItem> result in
                            args.GetResultFailures<BaseLineItem>().Distinct())
                    {
                        ProcessLog.Publish(ProcessLog.BillRunLog,
                            "Unable to create the calculation details for Bill " + result.AssociatedObject.Bill.BillKey +
                            " due to an insert failure");

                        BillGenerationContext.AddFailedBill(result.AssociatedObject.Bill, result.FailedResult);
                    }

                    foreach (BaseLineItem li in args.GetSuccessfulObjects<BaseLineItem>().Distinct())
                    {
                        res += li.CreateLineItemRates();
                    }
                };
            }

            // Queues one calculation detail row per non-empty parameter collection; empty
            // collections are skipped and receive no detail key.
            for (int i = 0; i < this.CalcDetailInsertParams.Count; i++)
            {
                var insertParams = (DBParameterCollection) this.CalcDetailInsertParams[i];

                //there needs to be at least 1 column name to insert data
                if (insertParams.Count() > 0)
                {
                    // CALCULATIONTABLE links the row to its calculation table key, or to 1 when no
                    // table is associated.
                    builder.AssociateWith(this)
                        .SetValueFor("CALCULATIONTABLE", GetCalculationTable(insertParams), typeof (long));

                    foreach (DBParameter dbParam in insertParams)
                    {
                        // Column names are the parameter names with the first character removed;
                        // for example, "@CALCULATIONDETAILKEY" becomes "CALCULATIONDETAILKEY".
                        builder.SetValueFor(dbParam.ParameterName.Remove(0, 1), dbParam.Value,
                            TypeConverter.ToNetType(dbParam.DbType));
                    }
                }
            }

            return res;
        }

        protected internal override Result CreateLineItemRates()
        {
            Result res = Result.Success;

            // The per-index path applies once, to a consumption service with negative usage. It
            // pairs position i of the parameter list with detail key i, so both must line up in
            // count and order.
            if (this._accountService.HasNegativeUsage && !_isNegativeConDone &&
                this._accountService is AccountServiceConsumption)
            {
                for (int i = 0; i < this.CalcDetailInsertParams.Count; i++)
                {
                    res += CreateLineItemRates(this.CalculationDetailKeys[i], i);
                }
            }
            else
            {
                // Otherwise, one line item rate row is created per calculation detail key, filled
                // from fixed-charge fields or defaults.
                foreach (long calcDetailKey in this.CalculationDetailKeys)
                {
                    res += CreateLineItemRate(calcDetailKey);
                }
            }

            return res;
        }

        /// <summary>
        /// Finds the calculation table linked to this parameter set, whose key is bound by the
        /// table insert callback. Returns 1 when the list is not a CalculationDetailParameters or
        /// no table is linked.
        /// </summary>
        private long GetCalculationTable(DBParameterCollection localParams)
        {
            long? value = null;

            if (this.CalcDetailInsertParams is CalculationDetailParameters)
            {
                ICalculationTable calcTable =
                    ((CalculationDetailParameters) this.CalcDetailInsertParams).GetAssociatedTableCalculation(
                        localParams);

                if (calcTable != null)
                {
                    value = calcTable.CalculationTableKey;
                }
            }

            return value.HasValue ? value.Value : 1;
        }

        private Result CreateTableCalculations()
        {
            Result res = Result.Success;

            // If the list is not a CalculationDetailParameters, nothing is created here, not even
            // calculation details.
            if (this.CalcDetailInsertParams is CalculationDetailParameters)
            {
                var tableCalcs = ((CalculationDetailParameters) this.CalcDetailInsertParams).GetAllTableCalculations();

                if (tableCalcs.Count() > 0)
                {
                    ITableInfoSqlBuilder builder;
                    // With table calculations present, details are not created here; the table
                    // builder's callback creates them once the table keys exist.
                    res = GetCalculationTableBuilder(out builder);
                    foreach (ICalculationTable tableCalc in tableCalcs)
                    {
                        // Queues one calculation table row per table calculation. Flags are stored
                        // as "Y"/"N", ADDDTTM takes local time, and a UseForProrating of 0 is
                        // written as 1.
                        builder.AssociateWith(this)
                            .SetValueFor("FORMULANAME", tableCalc.FormulaName, typeof (string))
                            .SetValueFor("ADDDTTM", DateTime.Now, typeof (DateTime))
                            .SetValueFor("USAGEDAYS", tableCalc.UsageDays, typeof (int))
                            .SetValueFor("MAXIMUMCHARGE", tableCalc.MaximumCharge, typeof (decimal))
                            .SetValueFor("MAXIMUMUSED", tableCalc.MaximumUsed ? "Y" : "N", typeof (string))
                            .SetValueFor("FORMULAINPUT", tableCalc.FormulaInput, typeof (decimal))
                            .SetValueFor("MINIMUMCHARGE", tableCalc.MinimumCharge, typeof (decimal))
                            .SetValueFor("CYCLEDAYS", tableCalc.CycleDays, typeof (int))
                            .SetValueFor("USEFORPRORATING",
                                tableCalc.UseForProrating == 0 ? 1 : (int) tableCalc.UseForProrating, typeof (int))
                            .SetValueFor("FORMULAOUTPUT", tableCalc.FormulaOutput, typeof (decimal))
                            .SetValueFor("PRORATED", tableCalc.Prorated ? "Y" : "N", typeof (string))
                            .SetValueFor("ADDBY", tableCalc.UserInfo.UserName, typeof (string))
                            .SetValueFor("MINIMUMUSED", tableCalc.MinimumUsed ? "Y" : "N", typeof (string))
                            .SetValueFor("FORMULAUSED", tableCalc.FormulaUsed ? "Y" : "N", typeof (string))
                            .SetValueFor("FORMULALAST", tableCalc.FormulaLast ? "Y" : "N", typeof (string))
                            .SetValueFor("RATETABLESETUPKEY", tableCalc.RateTable.RateTableSetupKey, typeof (int))
                            .SetValueFor("USEOVERAGE", tableCalc.UseOverage ? "Y" : "N", typeof (string));
                    }
                }
                else
                {
                    // Without table calculations, the table builder and its callback are still
                    // ensured, and details are created at once since there is no table key to wait
                    // for.
                    res = EnsureCalculationTableBuilderCreated();
                    if (res.IsSuccess && this.CanPostSave)
                    {
                        res += CreateCalculationDetails();
                    }
                }
            }

            return res;
        }

        private Result EnsureCalculationTableBuilderCreated()
        {
            ITableInfoSqlBuilder builder;
            // Discards the builder and keeps only the result; it is called for the side effect of
            // registering the table builder and its callback.
            return GetCalculationTableBuilder(out builder);
        }

        private Result GetCalculationTableBuilder(out ITableInfoSqlBuilder builder)
        {
            var res = Result.Success;
            builder = BuilderService.GetCreateBuilderFor<ICalculationTable>();

            if (builder == null)
            {
                builder = BuilderService.CreateInsertBuilderFor<ICalculationTable>();

                builder.AfterExecution += (source, args) =>
                {
                    // Collects every distinct ServiceBasedLineItem queued on this builder and
                    // flattens their table calculations in line-item order, ready to receive the
                    // generated keys.
                    var lineItemWithTableCalcs = args.SqlBuilder.GetAssociatedObjects<ServiceBasedLineItem>().Distinct()
                        .ToArray();

                    ICalculationTable[] tables = lineItemWithTableCalcs
                        .SelectMany(li => ((CalculationDetailParameters) li.CalcDetailInsertParams).GetAllTableCalculations())
                        .ToArray();

                    // Binding the keys onto the table objects is what lets GetCalculationTable
                    // fill CALCULATIONTABLE for the details created below.
                    args.BindKeys(tables, (tbl, key) => tbl.CalculationTableKey = Converter.ConvertToInt64(key));

                    foreach (
                        AssociatedObjectResult<BaseLineItem> result in
                            args.GetResultFailures<BaseLineItem>().Distinct())
                    {
                        ProcessLog.Publish(ProcessLog.BillRunLog,
                            "Unable to create the calculation table for Bill " + result.AssociatedObject.Bill.BillKey +
                            " due to an insert failure");

                        BillGenerationContext.AddFailedBill(result.AssociatedObject.Bill, result.FailedResult);
                    }

                    // Only line items whose table rows succeeded, and whose CanPostSave holds, go
                    // on to create calculation details.
                    foreach (
                        ServiceBasedLineItem li in args.GetSuccessfulObjects<ServiceBasedLineItem>().Distinct())
                    {
                        if (li.CanPostSave)
                        {
                            res += li.CreateCalculationDetails();
                        }
                    }
                };
            }

            return res;
        }

        private Result CreateLineItemRate(long calcDetailKey)
        {
            Result res = Result.Success;

            // The defaults stay in place for a service that is not a fixed charge, and default
            // dates are then written as NULL below.
            DateTime fromDate = NullDefault.DateTimeDefault;
            DateTime toDate = NullDefault.DateTimeDefault;
            int periodsInYear = NullDefault.IntDefault;
            int numberChargeDays = NullDefault.IntDefault;
            int periodDays = NullDefault.IntDefault;
            int numberPeriods = NullDefault.IntDefault;
            decimal ratePerPeriod = NullDefault.DecimalDefault;

            this.GetFixedChargeDates(ref fromDate, ref toDate, ref periodsInYear, ref numberChargeDays, ref periodDays,
                ref numberPeriods, ref ratePerPeriod);

            // A new insert builder is made for each detail key here, whereas the
            // negative-consumption path reuses a shared builder.
            ITableInfoSqlBuilder builder = BuilderService.CreateInsertBuilderFor<ILineItemRate>();

            builder.SetValueFor("ACCOUNTKEY", Bill.Account.AccountKey, typeof (int))
                .SetValueFor("ACCOUNTSERVICEKEY", this._accountService.AccountServiceKey, typeof (int))
                .SetValueFor("ONEOFFCHARGEKEY", 1, typeof (int))
                .SetValueFor("DEPOSITCHARGEKEY", 1, typeof (int))
                .SetValueFor("LINEITEMKEY", LineItemKey, typeof (long))
                .SetValueFor("BILLRUNKEY", Bill.BillType.ClonedBillRun.BillRunKey, typeof (int))
                .SetValueFor("ADDBY", Bill.AccessUser.UserName, typeof (string));

            if (toDate == NullDefault.DateTimeDefault)
            {
                builder.SetValueFor("FIXEDCHGTODATE", DBNull.Value, typeof (DateTime));
            }
            else
            {
                builder.SetValueFor("FIXEDCHGTODATE", toDate, typeof (DateTime));
            }

            if (fromDate == NullDefault.DateTimeDefault)
            {
                builder.SetValueFor("FIXEDCHGFROMDATE", DBNull.Value, typeof (DateTime));
            }
            else
            {
                builder.SetValueFor("FIXEDCHGFROMDATE", fromDate, typeof (DateTime));
            }

            builder.SetValueFor("FIXEDCHGPERIODSINYEAR", periodsInYear, typeof (int))
                .SetValueFor("FIXEDCHGCHARGEDAYS", numberChargeDays, typeof (int))
                .SetValueFor("FIXEDCHGPERIODDAYS", periodDays, typeof (int))
                .SetValueFor("FIXEDCHGNUMBERPERIODS", numberPeriods, typeof (int))
                .SetValueFor("FIXEDCHGRATEPERPERIOD", ratePerPeriod, typeof (decimal))
                .SetValueFor("ADDRESSSERVICEKEY", _accountService.AddressServicekey, typeof (int))
                .SetValueFor("CALCULATIONDETAILKEY", calcDetailKey, typeof (long));

            return res;
        }

        private void GetFixedChargeDates(ref DateTime fromDate, ref DateTime toDate,
            ref int periodsInYear, ref int numberChargeDays, ref int periodDays,
            ref int numberPeriods, ref decimal ratePerPeriod)
        {
            // Fills the ref values only for a fixed-charge account service; for any other kind,
            // the caller's values are left unchanged.
            var fixedChargeAccountService = this._accountService as AccountServiceFixedCharge;
            if (fixedChargeAccountService != null)
            {
                fromDate = fixedChargeAccountService.BilledFromDate;
                toDate = fixedChargeAccountService.BilledToDate;
                periodsInYear = fixedChargeAccountService.PeriodsInYear;
                numberChargeDays = fixedChargeAccountService.NumberChargeDays;
                periodDays = fixedChargeAccountService.PeriodDays;
                numberPeriods = fixedChargeAccountService.NumberPeriods;
                ratePerPeriod = fixedChargeAccountService.RatePerPeriod;
            }
        }

        private Result CreateLineItemRates(long calcDetailKey, int index)
        {
            Result res = Result.Success;

            // Relies on CreateLineItemRates having checked that the service is an
            // AccountServiceConsumption. The index selects the prepared parameter set matching
            // this detail key.
            var negConsAccountService = ((AccountServiceConsumption) this._accountService);
            DBParameterCollection localParams = negConsAccountService.NegConsLineItemRateParams[index];

            ITableInfoSqlBuilder builder = BuilderService.GetCreateBuilderFor<ILineItemRate>();
            if (builder == null)
            {
                builder = BuilderService.CreateInsertBuilderFor<ILineItemRate>();
                // Handlers are attached only when the shared rate builder is created here; each
                // failed row is logged and marks its bill failed.
                builder.AfterExecution += (source, args) =>
                {
                    var failures = args.GetResultFailures<BaseLineItem>().Distinct();
                    foreach (AssociatedObjectResult<BaseLineItem> failure in failures)
                    {
                        ProcessLog.Publish(ProcessLog.BillRunLog,
                            "Unable to update deposit lineitemrate for Bill " +
                            failure.AssociatedObject.Bill.BillKey + " due to an update failure");
                        BillGenerationContext.AddFailedBill(failure.AssociatedObject.Bill, failure.FailedResult);
                    }
                };
            }

            foreach (DBParameter dbParam in localParams)
            {
                // These two parameters get the generated detail key and this line item's key,
                // replacing whatever values the prepared set held.
                if (dbParam.ParameterName == "@CALCULATIONDETAILKEY")
                {
                    dbParam.Value = calcDetailKey;
                }
                else if (dbParam.ParameterName == "@LINEITEMKEY")
                {
                    dbParam.Value = this.LineItemKey;
                }

                builder.AssociateWith(this);
                // Each parameter becomes a column by removing its first character, the same way as
                // in CreateCalculationDetails.
                builder.SetValueFor(dbParam.ParameterName.Remove(0, 1), dbParam.Value,
                    TypeConverter.ToNetType(dbParam.DbType));
            }

            // After the last prepared set, for example index 2 of a count of 3, the flag stops
            // this path from running again.
            if (res.IsSuccess && index + 1 == negConsAccountService.NegConsLineItemRateParams.Count)
            {
                this._isNegativeConDone = true;
            }

            // The prepared set is emptied once its values are on the builder, so a repeat call for
            // this index queues nothing.
            localParams.Clear();
            return res;
        }

        #endregion
    }
}
