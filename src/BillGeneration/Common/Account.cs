/*
 * Account holds one account's billing data and drives its bill generation. It fills its fields
 * from an activity row and loads bills per bill type. It builds and caches AccountService objects
 * keyed by account service and line item setup. Rate calculation then runs through cached proxies.
 * ProcessAccountActivity only finds services that CreateAccountService has already added to
 * Services. It overwrites the shared BillGenerationContext.RateTableData for each call, and resets
 * part of it afterwards. As a TypeConverter it can also produce a new IAccount component from its
 * number, key and status.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using Welririx.Billing.BatchProcesses.BillGeneration.BudgetBilling;
using Welririx.Billing.BatchProcesses.BillGeneration.Services;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data.StmtHandler.SqlBuilder;
using Welririx.Resources.RateTable;

namespace Welririx.Billing.BatchProcesses.BillGeneration.Common
{
    /// <summary>
    /// Class is a simple wrapper around the SQL account data that is used by other BillGeneration classes
    /// </summary>
    public class Account : TypeConverter
    {
        /// <summary>
        /// Keyed by the unique key built from the account service key and the line item setup key,
        /// so one account service under two setups gives two entries.
        /// </summary>
        private readonly AccountServiceList _services;
        private readonly BillList _bills;
        /// <summary>
        /// Not readonly because SetBudgetBillingPlans replaces it; the constructor starts it as an
        /// empty list.
        /// </summary>
        private BudgetBillingPlanList _planList;

        public AccountServiceList Services
        {
            get
            {
                return _services;
            }
        }

        public BillList Bills
        {
            get
            {
                return _bills;
            }
        }

        #region Properties

        public int AccountKey { get { return _accountKey; } }
        public DateTime MoveInDate { get; set; }
        public int DueDateDays { get; set; }
        public int DelinquentDateDays { get; set; }
        public int DueDateHandlerKey { get; set; }
        public int DelinquentDateHandlerKey { get; set; }
        public string AccountStatus { get; set; }
        public bool BilledInAdvance { get; set; }
        public bool IsFinal
        {
            get
            {
                // Only the exact status code "F" counts as final; any other value, null included,
                // gives false.
                return AccountStatus == "F";
            }
        }
        /// <summary>
        /// Set from the activity row in AssignAccountValues and recalculated in
        /// UnEnrollFromBudgetBilling.
        /// </summary>
        public bool IsOnBudgetBilling { get; private set; }
        public bool IsAccountOnActiveDirectDebit { get; private set; }
        public string AccountNumber { get; set; }
        public BudgetBillingPlanList BudgetBillingPlans 
        { 
            get
            {
                return _planList;
            }
        }
        /// <summary>
        /// Must be assigned before UnEnrollFromBudgetBilling runs with plans present, because that
        /// method calls it directly.
        /// </summary>
        public ISqlBuilderStorageService BuilderService { get; set; }

        #endregion

        private readonly int _accountKey;

        public Account(int accountKey)
        {
            _accountKey = accountKey;
            _services = new AccountServiceList();
            _bills = new BillList();
            // Gives BudgetBillingPlans a list to return before SetBudgetBillingPlans supplies the
            // real one.
            _planList = new BudgetBillingPlanList(this); //Keep an empty list until budget billing plans are set
        }

        /// <returns>Returns a failed result object if an error occurred, otherwise returns a success result object.</returns>
        public Result CreateAccountService(IBillRun clonedBillRun, Bill bill, DataRow activity, DataSet meterReadings, ILineItemSetup lineItemSetup)
        {
            var result = Result.Success;
            AccountService accountService;

            // The key comes from the row's AccountServiceKey paired with the line item setup key,
            // the same pair ProcessAccountActivity later looks up.
            var uniqueKey = Services.GetUniqueKey(Converter.ConvertToInt32(activity["AccountServiceKey"]), lineItemSetup.LineItemSetupKey);

            // An existing entry for the key is kept as it is and success is returned, so repeated
            // rows for one service and setup build it once.
            if (!Services.TryGetValue(uniqueKey, out accountService))
            {
                ServiceDefinitionAssetType serviceAssetType;

                // A missing or DBNull asset type yields Unknown with success; only text that
                // cannot be parsed fails.
                result += GetAssetType(activity["AssetType"], out serviceAssetType);

                if (result.IsSuccess)
                {
                    accountService = AccountServiceFactory.CreateAccountService(this, lineItemSetup, activity, serviceAssetType);

                    if (accountService != null)
                    {
                        // Assigned rather than added, so Load's result replaces the success
                        // carried so far.
                        result = accountService.Load(activity);

                        // A service filtered out by the occupant rule is skipped with a success
                        // result and is never cached.
                        if (result.IsSuccess && CheckIsAccountServiceBilled(accountService))
                        {
                            result += accountService.GetUnbilledMeterReadings(clonedBillRun, meterReadings, bill.BillToDate);

                            // Only services that are ready to bill are cached; for any other,
                            // ProcessAccountActivity later reports that no account service was
                            // found.
                            if (result.IsSuccess && accountService.IsReadyToBill)
                            {
                                Services.Add(uniqueKey, accountService);
                            }
                        }
                    }
                    else
                    {
                        result += new Result(2519979, ResultSeverity.Error, "Could not create instance of AccountService in Account.CreateAccountService()");
                    }

                }
            }
            return result;
        }

        ///<param name="accountServiceKey">accountServiceKey - eg 12345</param>
        ///<returns>Returns a failed result object if an error occurred, otherwise returns a success result object.</returns>
        public Result ProcessAccountActivity(int lineItemSetupKey, DataRow accountActivityRow, Bill bill, int accountServiceKey)
        {
            // Each stage runs only while result is still successful, so the first error skips the
            // rest. Thrown exceptions end in the outer catch.
            Result result = Result.Success;
            try
            {
                var accountService = _services.GetByUniqueKey(Converter.ConvertToInt32(accountActivityRow["AccountServiceKey"]), lineItemSetupKey);

                if (accountService == null)
                {
                    result += new Result(this, -1, ResultSeverity.Error, "No accountservice found for lineitemsetupkey " + lineItemSetupKey);
                }

                IAccount accountProxy = null;
                if (result.IsSuccess)
                {
                    // Throws a ResultException if the cache lookup fails; the outer catch turns
                    // that into an error result.
                    accountProxy = GetAccountProxy();

                    if (accountProxy == null)
                    {
                        result += new Result(this, -1, ResultSeverity.Error, "No accountProxy found for accountkey " + _accountKey);
                    }
                }

                IAccountService accountServiceProxy = null;

                if (result.IsSuccess)
                {
                    accountServiceProxy = accountService.GetAccountServiceProxy();
                    // DataTableExtensions.CopyToDataTable throws on an empty sequence, hence the
                    // length check. With no readings, ConsumptionData is left as it was.
                    if (accountService.ServiceMeterReading.UnbilledMeterReadings != null
                        && accountService.ServiceMeterReading.UnbilledMeterReadings.Length > 0)
                    {
                        accountServiceProxy.ConsumptionData = accountService.ServiceMeterReading.UnbilledMeterReadings.CopyToDataTable();
                    }

                    if (accountServiceProxy == null)
                    {
                        result += new Result(this, -1, ResultSeverity.Error, "No accountServiceProxy found for accountkey " + _accountKey);
                    }
                }

                if (result.IsSuccess)
                {
                    // The calculation context is built from the cloned bill run of the bill's
                    // type.
                    accountServiceProxy.CalculationContext = new CalculationContext(bill.BillType.ClonedBillRun);
                    accountServiceProxy.Account = accountProxy;

                    // RateTableData is shared context state, so it is pointed at this account and
                    // service before the rate formulas run.
                    if (BillGenerationContext.RateTableData == null)
                    {
                        result += new Result(this, -1, ResultSeverity.Error, "No ratetabledata found");
                    }

                    if (result.IsSuccess)
                    {
                        BillGenerationContext.RateTableData.FormulaComponent = accountServiceProxy;
                        BillGenerationContext.RateTableData.Account = accountProxy;
                        BillGenerationContext.RateTableData.AccountService = accountServiceProxy;
                        // Reset to the default so range units and billable usage from a previously
                        // processed service do not carry into this one.
                        BillGenerationContext.RateTableData.RangeBasedUnits = NullDefault.DoubleDefault;
                        BillGenerationContext.RateTableData.TotalBillableUsage = NullDefault.DoubleDefault;

                        // Waste types are cleared for the same reason, before this service adds
                        // its own.
                        BillGenerationContext.RateTableData.WasteTypes.Clear();

                        try
                        {
                            //Check if we need to handle RateChanges and if so, assign the rate change handler to use.
                            if (accountService.LineItemSetup.RateChangeAlgorithm == RateChangeAlgorithm.RCIPeriodProrate
                                || accountService.LineItemSetup.RateChangeAlgorithm == RateChangeAlgorithm.RCIPolicyProrate)
                            {
                                BillGenerationContext.RateTableData.RateChangeHandler = new Services.OneRateRateChangeHandler(
                                    accountService,
                                    accountService.LineItemSetup.RateChangeAlgorithm);
                            }

                            //Assign the account service being processed on the billrun context.
                            accountProxy.BillRunContext.CurrentService = accountServiceProxy;

                            result += accountService.CalculateAccountServiceRate(accountActivityRow, bill);

                            // The proxy is recorded as processed only on success, and only once
                            // however many activity rows reach this service.
                            if (result.IsSuccess && !accountProxy.BillRunContext.ProcessedServices.Cast<IAccountService>().Contains(accountServiceProxy))
                            {
                                accountProxy.BillRunContext.ProcessedServices.Add(accountServiceProxy);
                            }
                        }
                        finally
                        {
                            //Clear Current service
                            accountProxy.BillRunContext.CurrentService = null;
                            // Cleared even when the calculation throws, so the next service never
                            // sees a stale handler or current service.
                            BillGenerationContext.RateTableData.RateChangeHandler = null;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Exception code 2519999 is used both here and in GetAccountProxy for unexpected
                // failures.
                result += new Result(this, 2519999, ResultSeverity.Error, exception);
            }
            return result;
        }

        public void AssignAccountValues(int accountKey, DataRow activity)
        {
            // Reads account-level fields from the activity row, which must contain every column
            // named here.
            AccountNumber = Converter.CastToString(activity["AccountNumber"]);
            DueDateDays = Converter.CastToInt(activity["DueDateDays"]);
            DueDateHandlerKey = Converter.CastToInt(activity["DueDateFormulaKey"]);
            DelinquentDateDays = Converter.CastToInt(activity["DelinquentDateDays"]);
            DelinquentDateHandlerKey = Converter.CastToInt(activity["DelinquentDateFormulaKey"]);
            MoveInDate = HelperMethods.ParseDateTimeValue(activity["MoveInDate"]);
            AccountStatus = Converter.CastToString(activity["AccountStatus"]);
            // Only the exact value "Y" enables budget billing; every other value gives false.
            IsOnBudgetBilling = (Converter.CastToString(activity["BudgetBillingFlag"]).Equals("Y") ? true : false);

            // Only status "A" counts as active direct debit; a null status gives false without
            // calling Equals.
            if (Converter.CastToString(activity["DirectDebitStatus"]) != null)
            {
                IsAccountOnActiveDirectDebit = (Converter.CastToString(activity["DirectDebitStatus"]).Equals("A"));
            }
            else
            {
                IsAccountOnActiveDirectDebit = false;
            }
        }

        /// <returns>Returns a the cached AccountProxy object.</returns>
        public IAccount GetAccountProxy()
        {
            // Any failed lookup or exception is thrown as a ResultException rather than returned.
            // A successful lookup can still leave the proxy null, which ProcessAccountActivity
            // checks.
            Result result = Result.Success;
            IAccount accountProxy = null;
            try
            {
                result += BillGenerationContext.CacheManager.AccountProxyCache.TryGetValue(_accountKey, out accountProxy);
            }
            catch (Exception exception)
            {
                result += new Result(this, 2519999, ResultSeverity.Error, "System Exception. ", exception);
            }

            if (result.HasFailed)
            {
                throw new ResultException(result);
            }

            return accountProxy;
        }

        /// <returns>Returns a failed result object if an error occurred, otherwise returns a success result object.</returns>
        internal Result CheckAdvancedBillingFinal()
        {
            Result result = Result.Success;

            IAccount accountProxy = GetAccountProxy();

            // The account gets a final bill only if no service blocks it. A service blocks when
            // its stop date is unset, or when it is not fixed-charge-in-advance and stops after
            // today. For example, a service with IsFixedChargeInAdvance set and a stop date of
            // tomorrow does not block; without that option it does.
            foreach (IAccountService accountService in accountProxy.AccountServices)
            {
                if ((!accountService.ServiceOptions.IsFixedChargeInAdvance && 
                        accountService.StopDateTime > DateTime.Now.Date) || 
                            accountService.StopDateTime == NullDefault.DateTimeDefault)
                {
                    return result;
                }
            }

                // Reached only when no service returned early; the flag is then saved through the
                // proxy's Update.
                accountProxy.HasFinalBill = true;
                result = accountProxy.Update();
                return result;
        }

        public void SetBudgetBillingPlans(BudgetBillingPlanList planList)
        {
            // Replaces the list outright; BudgetBillingPlans returns whatever is passed here.
            _planList = planList;
        }

        public Result UnEnrollFromBudgetBilling()
        {
            var result = Result.Success;

            // With no plans, neither the flag nor any builder is touched, and success is returned.
            if (BudgetBillingPlans.Count > 0)
            {
                // The account stays on budget billing unless every plan has DEFAULT status. For
                // example, 2 DEFAULT plans out of 3 gives 2 != 3, so true; 3 out of 3 gives false.
                this.IsOnBudgetBilling = BudgetBillingPlans.Count(plan => plan.Status == BudgetBillingPlanStatus.DEFAULT) != BudgetBillingPlans.Count;

                // Reuses an update builder already registered for IAccount before creating a new
                // one.
                UpdateSqlBuilder accountSqlUpdateBuilder = BuilderService.GetUpdateBuilderFor<IAccount>();

                if (accountSqlUpdateBuilder == null)
                {
                    accountSqlUpdateBuilder = BuilderService.CreateUpdateBuilderFor<IAccount>();
                }

                if (accountSqlUpdateBuilder != null)
                {
                    // Only records the column value and the ACCOUNTKEY condition on the builder;
                    // no update is executed here.
                    accountSqlUpdateBuilder.SetValueFor("BUDGETBILLINGFLAG", IsOnBudgetBilling ? "Y" : "N", typeof(string));
                    accountSqlUpdateBuilder.Where.SetValueFor("ACCOUNTKEY", AccountKey, typeof (int), false);
                }
                else
                {
                    result = new Result(2519979, ResultSeverity.Error, String.Format("No associated Builder with Account object."));

                }
            }

            return result;
        }

        private Result GetAssetType(object assetType, out ServiceDefinitionAssetType serviceAssetType)
        {
            Result result = Result.Success;
            // The out value starts as Unknown, so callers get it for null or DBNull input and also
            // when parsing fails.
            serviceAssetType = ServiceDefinitionAssetType.Unknown;

            if (assetType != null && assetType != DBNull.Value)
            {
                try
                {
                    // Enum.Parse without an ignoreCase flag matches names case-sensitively and
                    // also accepts numeric text.
                    serviceAssetType = (ServiceDefinitionAssetType)Enum.Parse(typeof(ServiceDefinitionAssetType), Converter.CastToString(assetType));
                }
                catch (Exception exception)
                {
                    // The message carries the raw asset value and the current stack trace to help
                    // find the bad row.
                    result += new Result(typeof(ProcessHelper), 2519999, ResultSeverity.Error,
                                         "Error occurred in GetAssetType()." + result.Description + exception + " StackTrace=" + Environment.StackTrace + " AssetType=" + assetType,
                                         exception);
                }
            }
            return result;
        }

        private bool CheckIsAccountServiceBilled(AccountService accountService)
        {
            // A service is billed unless it is aimed only at the other occupant type. An OWNER
            // occupant skips tenant-only services and a TENANT occupant skips owner-only ones.
            // Other occupants, and services for both or neither, are billed.
            var retVal = true;

            if (accountService.Occupant.Equals("OWNER"))
            {
                if (!accountService.IsForOwners && accountService.IsForTenants) { retVal = false; }
            }
            else if (accountService.Occupant.Equals("TENANT"))
            {
                if (accountService.IsForOwners && !accountService.IsForTenants) { retVal = false; }
            }
            return retVal;
        }

        /// <summary>
        /// Method loads all activities for an account.
        /// </summary>
        public Result LoadAccountDetails(IBillRun clonedBillRun, DataTable activities, DataSet meterReadings)
        {
            Result result = Result.Success;

            // Collects the distinct bill type keys, then handles each bill type's rows in turn.
            DataTable distinctBillTypeValues = HelperMethods.SelectDistinct("BillTypes", activities, "BillTypeKey");

            foreach (DataRow billTypeRow in distinctBillTypeValues.Rows)
            {
                DataView view = activities.DefaultView;
                // Filtering and sorting the table's DefaultView changes that shared view; after
                // the loop it stays filtered to the last bill type.
                view.RowFilter = "BillTypeKey = " + Converter.CastToInt(billTypeRow[0]);
                view.Sort = "CALCULATIONORDER";

                if (view.Count > 0)
                {
                    //Pass ClonedBillRun
                    result += Bills.Load(clonedBillRun, view.ToTable(), this, meterReadings);

                    // Stops at the first bill type that fails; later bill types are not loaded.
                    if (result.HasFailed)
                    {
                        break;
                    }
                }

            }
            return result;
        }

        #region Overrides of TypeConverter

        /// <summary>
        /// Returns whether this converter can convert the object to the specified type, using the specified context.
        /// </summary>
        /// <returns>
        /// true if this converter can perform the conversion; otherwise, false.
        /// </returns>
        /// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext"/> that provides a format context. </param>
        /// <param name="destinationType">A <see cref="T:System.Type"/> that represents the type you want to convert to. </param>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // Only conversion to IAccount is handled here; every other type goes to the base
            // converter.
            if (destinationType == typeof(IAccount))
            {
                return true;
            }

            return base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// Converts the given value object to the specified type, using the specified context and culture information.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Object"/> that represents the converted value.
        /// </returns>
        /// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext"/> that provides a format context. </param><param name="culture">A <see cref="T:System.Globalization.CultureInfo"/>. If null is passed, the current culture is assumed. </param><param name="value">The <see cref="T:System.Object"/> to convert. </param><param name="destinationType">The <see cref="T:System.Type"/> to convert the <paramref name="value"/> parameter to. </param><exception cref="T:System.ArgumentNullException">The <paramref name="destinationType"/> parameter is null. </exception><exception cref="T:System.NotSupportedException">The conversion cannot be performed. </exception>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(IAccount))
            {
                // The new component is filled from this Account's own fields. AccountStatus must
                // be non-null and non-empty, because its first character is cast to the status
                // enum; for example, "F" becomes (AccountStatus)'F'.
                var account = ServerApplication.NewComponent<IAccount>();
                account.Status = (AccountStatus)AccountStatus.ToCharArray()[0];
                account.Number = AccountNumber;
                account.AccountKey = AccountKey;
                return account;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        #endregion
    }
}
