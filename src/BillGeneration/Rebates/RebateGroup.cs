/*
 * Holds one rebate group's settings and computes, for each identity, the rebate percentage or flat
 * amount and the prorated annual maximum. LoadEffectiveRebateGroup must run first. It fills the
 * properties from the most recent group, effective on or before the rebate period start, that has
 * the given code for the entitlement type. CalculateRebateEssentials then writes results onto a
 * RebateGroupIdentity. Each value comes either from a fixed setting or from a formula evaluated
 * through ProcessHelper with the account and a cached account contact. Under an annual maximum,
 * totals already recorded for the year are read from rebate transactions.
 */
namespace Welririx.Billing.BatchProcesses.BillGeneration.Rebates
{
    using Welririx.Billing.BillingCommon;
    using Welririx.Core;
    using Welririx.Core.AccessControl;
    using Welririx.Core.Business;
    using Welririx.Core.Data;
    using Welririx.Resources;
    using System;
    using System.Data;
    using System.Text;

    public class RebateGroup
    {
        /// <summary>
        /// The user under which all components are created, queries run and formulas are evaluated.
        /// </summary>
        private IAccessUser _user;
        /// <summary>
        /// The last account contact loaded for a formula. It is reused while consecutive formula
        /// calls pass the same account contact key.
        /// </summary>
        private IAccountContact _accountContactCache;

        public RebateGroup(IAccessUser user)
        {
            this._user = user;
        }

        /// <summary>
        /// A flat amount wins over a percentage whenever a flat formula key above 1 or a flat
        /// amount above the default is set. Only one of FlatRebateAmount and RebatePercentage is
        /// written. Each later step runs only if the earlier ones succeeded, and RebateAmount is
        /// reset to the default before the fiscal-year and maximum steps.
        /// </summary>
        public Result CalculateRebateEssentials(RebateGroupIdentity rebateGroupIdentity, Identity identity, IAccount account)
        {
            Result result = Result.Success;
            if ((this.FlatRebateAmountFormulaKey > 1) || (this.FlatRebateAmount > NullDefault.DecimalDefault))
            {
                result += this.CalculateFlatRebateAmount(rebateGroupIdentity, account, identity.AccountContactKey);
            }
            else
            {
                result += this.CalculateRebatePercentage(rebateGroupIdentity, account, identity.AccountContactKey);
            }
            if (result.IsSuccess)
            {
                rebateGroupIdentity.RebateAmount = NullDefault.DecimalDefault;
                result += this.CalculateFiscalYearAmount(rebateGroupIdentity, identity);
                if (result.IsSuccess)
                {
                    result += this.CalculateMaximum(rebateGroupIdentity, identity, account, identity.AccountContactKey);
                }
            }
            return result;
        }

        private Result CalculateFiscalYearAmount(RebateGroupIdentity rebateGroupIdentity, Identity identity)
        {
            Result result = Result.Success;
            // Only the calendar-year and fiscal-year options read prior totals. For any other
            // option, the identity's rollover and fiscal-year amounts are left untouched.
            if ((this.RebateAnnualMaximumOption == RebateGroupAnnualMax.CalendarYear) || (this.RebateAnnualMaximumOption == RebateGroupAnnualMax.FiscalYear))
            {
                IFiscalYear year = ServerApplication.NewComponent("Welririx.Resources.FiscalYear", this._user) as IFiscalYear;
                // Uses the fiscal year that contains the start of the identity's rebate period. An
                // unset start date is reported as an error and blocks the total lookup.
                result += year.FiscalYearOfdate(identity.RebatePeriodFrom);
                if (year.StartDate.Equals(NullDefault.DateTimeDefault))
                {
                    result += new Result(this, 2519979L, ResultSeverity.Error, "Accounting Period is not set up for the H8 Application.");
                }
                if (result.IsSuccess)
                {
                    result += this.GetFiscalYearTotal(rebateGroupIdentity, year.StartDate);
                }
            }
            return result;
        }

        private Result CalculateMaximum(RebateGroupIdentity rebateGroupIdentity, Identity identity, IAccount account, int accountContactKey)
        {
            Result result = Result.Success;
            rebateGroupIdentity.ProRateMaximum = NullDefault.DecimalDefault;
            decimal num1 = NullDefault.DecimalDefault;
            if (this.RebateAnnualMaximumOption != RebateGroupAnnualMax.None)
            {
                // Days are counted inclusively. For example, a rebate period from the 1st to the
                // 31st gives 31 days, and with an annual maximum of 730 the prorated maximum is 31
                // / 365 × 730 = 62.
                decimal num2 = Convert.ToDecimal(identity.RebatePeriodTo.Subtract(identity.RebatePeriodFrom).Days + 1);
                switch (this.RebateAnnualMaximumOption)
                {
                    // Calendar year uses the fixed annual amount, and fiscal year takes the amount
                    // from the annual-max formula. Any other option leaves the amount at
                    // NullDefault.DecimalDefault before it is prorated.
                    case RebateGroupAnnualMax.CalendarYear:
                        num1 = this.RebateAnnualMaximumAmount;
                        break;

                    case RebateGroupAnnualMax.FiscalYear:
                        result += this.RunRebateFormula(this.RebateAnnualMaxFormulaKey, account, accountContactKey, out num1);
                        break;
                }
                // The divisor is always 365, whatever the length of the year.
                rebateGroupIdentity.ProRateMaximum = (num2 / 365M) * num1;
                rebateGroupIdentity.AnnualMaximumAmount = num1;
            }
            return result;
        }

        /// <summary>
        /// A flat-amount formula key above 1 takes precedence over the fixed flat amount.
        /// </summary>
        private Result CalculateFlatRebateAmount(RebateGroupIdentity rebateGroupIdentity, IAccount account, int accountContactKey)
        {
            Result result = Result.Success;
            decimal num2 = NullDefault.DecimalDefault;
            if (this.FlatRebateAmountFormulaKey > 1)
            {
                result += this.RunRebateFormula(this.FlatRebateAmountFormulaKey, account, accountContactKey, out num2);
            }
            else
            {
                num2 = this.FlatRebateAmount;
            }
            rebateGroupIdentity.FlatRebateAmount = num2;
            return result;
        }

        /// <summary>
        /// A percentage formula key above 1 takes precedence over the fixed percentage.
        /// </summary>
        private Result CalculateRebatePercentage(RebateGroupIdentity rebateGroupIdentity, IAccount account, int accountContactKey)
        {
            Result result = Result.Success;
            decimal num2 = NullDefault.DecimalDefault;
            if (this.RebatePercentageFormulaKey > 1)
            {
                result += this.RunRebateFormula(this.RebatePercentageFormulaKey, account, accountContactKey, out num2);
            }
            else
            {
                num2 = this.RebatePercentage;
            }
            rebateGroupIdentity.RebatePercentage = num2;
            return result;
        }

        private Result GetFiscalYearTotal(RebateGroupIdentity rebateGroupIdentity, DateTime fiscalYearStartDate)
        {
            Result result = Result.Success;
            DBParameterCollection parameters = new DBParameterCollection
            {
                new DBParameter("@IdentityKey", rebateGroupIdentity.IdentityKey, DbType.Int32),
                new DBParameter("@RebateGroup", rebateGroupIdentity.RebateGroup, DbType.String),
                new DBParameter("@PeriodFromDate", fiscalYearStartDate, DbType.DateTime),
                new DBParameter("@PeriodToDate", fiscalYearStartDate.AddYears(1), DbType.DateTime)
            };
            StringBuilder text = new StringBuilder();
            DataSet set = new DataSet();
            // The window spans one year from the fiscal-year start: transactions must start on or
            // after it and end strictly before the same date a year later. The sums come back as
            // one row read by position, column 0 being rollover and column 1 rebate, both
            // converted through double to decimal.
            text.Append(" SELECT SUM(ROLLOVERAMOUNT) as ROLLOVERAMOUNT, SUM(REBATEAMOUNT) as REBATEAMOUNT");
            text.Append(" FROM BILLING.REBATETRANSACTION REBATETRANSACTION");
            text.Append(" WHERE REBATETRANSACTION.IDKEY=@IdentityKey AND REBATETRANSACTION.REBATEGROUP=@RebateGroup AND REBATETRANSACTION.PERIODFROMDATE>=@PeriodFromDate AND REBATETRANSACTION.PERIODTODATE<@PeriodToDate");
            result += DatabaseOperations.ExecuteSelectQuery(text.ToString(), parameters, this._user, ref set);
            if (result.IsSuccess && (((set != null) && (set.Tables.Count > 0)) && (set.Tables[0].Rows.Count > 0)))
            {
                rebateGroupIdentity.RollOverAmount = (decimal)Converter.CastToDouble(set.Tables[0].Rows[0][0]);
                rebateGroupIdentity.FiscalYearRebateAmount = (decimal)Converter.CastToDouble(set.Tables[0].Rows[0][1]);
            }
            return result;
        }

        /// <summary>
        /// Any exception is turned into an error Result carrying the exception message. That
        /// includes a thrown failed query, a result with no rows, or a null rebate code. Properties
        /// assigned before the exception keep their new values.
        /// </summary>
        public Result LoadEffectiveRebateGroup(DateTime rebatePeriodFromDate, int entitlementTypeKey, string rebateCode)
        {
            Result result = Result.Success;
            try
            {
                DataSet effectiveRebateGroup = this.GetEffectiveRebateGroup(rebatePeriodFromDate, entitlementTypeKey, rebateCode);

                // Row 0 is the most recent effective group, because the query sorts by effective
                // date descending.
                DataRow row = effectiveRebateGroup.Tables[0].Rows[0];
                this.RebateGroupKey = Converter.CastToInt(row["REBATEGROUPKEY"]);
                this.EffectiveDate = Convert.ToDateTime(row["EFFECTIVEDATE"]);
                this.RebateAnnualMaximumAmount = Convert.ToDecimal(row["REBATEANNUALMAXAMOUNT"]);
                this.RebateGroupCode = Converter.CastToString(row["REBATEGROUP"]);
                this.RebatePercentage = Convert.ToDecimal(row["REBATEPERCENTAGE"]);
                this.RebatePercentageFormulaKey = Converter.CastToInt(row["REBATEPERCENTAGEFORMULAKEY"]);
                this.RebateAnnualMaxFormulaKey = Converter.CastToInt(row["REBATEANNUALMAXFORMULAKEY"]);
                this.FlatRebateAmount = Convert.ToDecimal(row["FLATREBATEAMOUNT"]);
                this.FlatRebateAmountFormulaKey = Converter.CastToInt(row["FLATREBATEAMOUNTFORMULAKEY"]);
                // A null option column means no annual maximum applies.
                if (row["REBATEANNUALMAXOPTION"] != DBNull.Value)
                {
                    this.RebateAnnualMaximumOption = (RebateGroupAnnualMax) Converter.CastToInt(row["REBATEANNUALMAXOPTION"]);
                }
                else
                {
                    this.RebateAnnualMaximumOption = RebateGroupAnnualMax.None;
                }
            }
            catch (Exception exception)
            {
                result += new Result(this, 1L, ResultSeverity.Error, exception.Message);
            }
            return result;
        }

        private DataSet GetEffectiveRebateGroup(DateTime rebatePeriodFromDate, int entitlementTypeKey, string rebateCode)
        {
            Result result = Result.Success;

            DataSet effectiveBilltypes = new DataSet();

            // The code is uppercased here and the column is uppercased in SQL, so the match
            // ignores case.
            DBParameterCollection parameters = new DBParameterCollection
            {
                new DBParameter("@RebatePeriodFromDate", rebatePeriodFromDate, DbType.DateTime),
                new DBParameter("@ENTITLEMENTTYPEKEY", entitlementTypeKey, DbType.Int32),
                new DBParameter("@REBATECODE", rebateCode.ToUpper(), DbType.String)


            };

            
            StringBuilder queryBuilder = new StringBuilder();


            queryBuilder.Append("SELECT REBATEGROUP.REBATEGROUPKEY AS REBATEGROUPKEY, REBATEGROUP.CODE AS REBATEGROUP, REBATEGROUP.EFFECTIVEDATE AS EFFECTIVEDATE, REBATEGROUP.REBATEPCT AS REBATEPERCENTAGE, REBATEGROUP.REBATEANNUALMAXAMOUNT AS REBATEANNUALMAXAMOUNT, REBATEGROUP.FIXEDREBATEAMOUNT AS FLATREBATEAMOUNT, REBATEGROUP.FIXEDREBATEAMTFORMULAKEY AS FLATREBATEAMOUNTFORMULAKEY, REBATEGROUP.REBATEPCTFORMULAKEY REBATEPERCENTAGEFORMULAKEY, REBATEGROUP.REBATEANNUALMAXFORMULAKEY AS REBATEANNUALMAXFORMULAKEY, REBATEGROUP.REBATEANNUALMAXOPTION AS REBATEANNUALMAXOPTION");
            queryBuilder.Append(" FROM BILLING.ENTITLEMENTTYPEREBATEGROUP ENTITLEMENTTYPEREBATEGROUP INNER JOIN BILLING.REBATEGROUP REBATEGROUP ON ENTITLEMENTTYPEREBATEGROUP.REBATEGROUP = REBATEGROUP.CODE");
            queryBuilder.Append(" WHERE ENTITLEMENTTYPEREBATEGROUP.ENTITLEMENTTYPEKEY=@ENTITLEMENTTYPEKEY" + " AND REBATEGROUP.EFFECTIVEDATE<=@RebatePeriodFromDate AND upper(REBATEGROUP.CODE)=@REBATECODE ORDER BY REBATEGROUP.EFFECTIVEDATE DESC");

            result += DatabaseOperations.ExecuteSelectQuery(queryBuilder.ToString(), parameters, _user, ref effectiveBilltypes);

            // The failure is thrown rather than returned. LoadEffectiveRebateGroup catches it and
            // turns it into a Result.
            if (result.HasFailed)
            {
                throw new ResultException(result);
            }

            return effectiveBilltypes;
        }

        /// <summary>
        /// returnValue stays 0 whenever loading the contact or evaluating the formula fails.
        /// </summary>
        private Result RunRebateFormula(int formulaKey, IAccount account, int accountContactKey, out decimal returnValue)
        {
            Result result = Result.Success;
            returnValue = 0M;
            if ((this._accountContactCache == null) || (this._accountContactCache.AccountContactKey != accountContactKey))
            {
                this._accountContactCache = ServerApplication.NewComponent<IAccountContact>(this._user);
                this._accountContactCache.AccountContactKey = accountContactKey;
                result += ((IComponent) this._accountContactCache).LoadByKey();
            }
            if (result.IsSuccess)
            {
                object retValue = NullDefault.DecimalDefault;
                // The formula receives the account and the cached contact, and its object result
                // is converted with Convert.ToDecimal.
                result += ProcessHelper.EvaluateFormula(formulaKey, this._user, ref retValue, new object[] { account, this._accountContactCache });
                if (result.IsSuccess)
                {
                    returnValue = Convert.ToDecimal(retValue);
                }
            }
            return result;
        }

        /// <summary>
        /// This and the settings below are filled by LoadEffectiveRebateGroup from the selected
        /// row.
        /// </summary>
        public DateTime EffectiveDate { get; set; }

        public decimal FlatRebateAmount { get; set; }

        public int FlatRebateAmountFormulaKey { get; set; }

        public string RebateGroupCode { get; set; }

        public int RebateGroupKey { get; set; }

        public decimal RebatePercentage { get; set; }

        public decimal RebateAnnualMaximumAmount { get; set; }

        public int RebatePercentageFormulaKey { get; set; }

        /// <summary>
        /// None means CalculateMaximum computes no maximum and leaves ProRateMaximum at the
        /// default.
        /// </summary>
        public RebateGroupAnnualMax RebateAnnualMaximumOption { get; set; }

        public int RebateAnnualMaxFormulaKey { get; set; }
    }
}
