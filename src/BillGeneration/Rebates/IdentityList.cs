/*
 * Loads the identities of one account that are eligible for a rebate within a billing period,
 * keyed by identity key. The query returns account contacts with a positive entitlement percentage
 * whose entitlement contact, entitlement type and responsible-party windows all overlap the
 * billing period. Each row gets its entitlement type loaded and a rebate period computed by
 * clipping the entitlement dates to the billing period. When configuration asks to prorate by
 * billing period only, the whole billing period is used instead.
 */
namespace Welririx.Billing.BatchProcesses.BillGeneration.Rebates
{
    using Welririx.Billing.BatchProcesses.BillGeneration;
    using Welririx.Billing.BillingCommon;
    using Welririx.Core;
    using Welririx.Core.AccessControl;
    using Welririx.Core.Business;
    using Welririx.Core.ConfigurationNew.Derived.Billing;
    using Welririx.Core.Data;
    using System;
    using System.Collections.Generic;
    using System.Data;

    public class IdentityList : Dictionary<int, Identity>
    {
        /// <summary>
        /// A responsible party's expiry is taken as one day before the next later responsible-party
        /// effective date on the same account, and is null for the latest one. A window overlaps
        /// the billing period when it starts on or before the period end and either ends on or
        /// after the period start or has no end.
        /// </summary>
        private const string entitlementIdentitiesQuery = "\r\nSELECT AC.ACCOUNTCONTACTKEY  AS ACCOUNTCONTACTKEY,\r\n       AC.CNTCTKEY           AS CONTACTKEY,\r\n       AC.IDKEY              AS IDENTITYKEY,\r\n       EC.EntitlementTypeKey AS ENTITLEMENTTYPEKEY,\r\n       EC.EffectiveDate      AS EFFECTIVEDATE,\r\n       EC.ExpireDate         AS EXPIREDATE,\r\n       AC.ENTPCT             AS ENTITLEMENTPERCENTAGE\r\nFROM   BILLING.ACCTCNTC AC\r\n       INNER JOIN BILLING.ResponsiblePartyLog RPL ON AC.IDKEY = RPL.IDKEY AND RPL.ACCOUNTKEY = AC.ACCOUNTKEY\r\n       INNER JOIN (SELECT rp.accountkey,\r\n                          rpl.idkey,\r\n                          rp.effdate,\r\n                          (SELECT Min(effdate-1)\r\n                           FROM   billing.responsibleparty\r\n                           WHERE  accountkey = rp.accountkey AND effdate > rp.effdate) AS EXPDATE\r\n                   FROM   billing.responsibleparty rp\r\n                          INNER JOIN billing.responsiblepartylog rpl\r\n                            ON rpl.responsiblepartykey = rp.responsiblepartykey\r\n                   WHERE  rp.ACCOUNTKEY = @AccountKey)ResponsibleParty \r\n                   ON ResponsibleParty.ACCOUNTKEY = ac.accountkey AND ResponsibleParty.idkey = ac.idkey\r\n       INNER JOIN BILLING.EntitlementContact EC ON AC.IDKEY = EC.IDKEY\r\n       INNER JOIN BILLING.EntitlementType ET ON EC.EntitlementTypeKey = ET.EntitlementTypeKey\r\nWHERE  AC.AccountKey = @AccountKey\r\n       AND AC.ENTPCT > 0.00\r\n       AND EC.EffectiveDate <= @BillRunToDate\r\n       AND ( EC.ExpireDate >= @BillRunFromDate OR EC.ExpireDate IS NULL )\r\n       AND ET.EffectiveDate <= @BillRunToDate\r\n       AND ( ET.ExpireDate >= @BillRunFromDate OR ET.ExpireDate IS NULL )\r\n       AND ResponsibleParty.EffDate <= @BillRunToDate\r\n       AND ( ResponsibleParty.ExpDate >= @BillRunFromDate OR ResponsibleParty.ExpDate IS NULL ) ";
        /// <summary>
        /// These bounds both filter the query and clip each identity's rebate period.
        /// </summary>
        private DateTime _billingPeriodFrom;
        private DateTime _billingPeriodTo;

        public IdentityList(DateTime billingPeriodFrom, DateTime billingPeriodTo)
        {
            this._billingPeriodFrom = billingPeriodFrom;
            this._billingPeriodTo = billingPeriodTo;
        }

        public Result LoadRebateEligibleIdentities(int accountKey, IAccessUser accessUser)
        {
            Result result = Result.Success;
            DataSet ds = new DataSet();
            bool pBillingIsSpecial = false;
            BillingConfig config = (BillingConfig)ServerApplication.ConfigContext.GetConfig("Billing");
            // When the Billing config or its Rebates section is missing, the dates are clipped
            // rather than replaced by the billing period.
            pBillingIsSpecial = (((config != null) && (config.Rebates != null)) ? config.Rebates.ProrateByBillingPeriodOnly : false);
            result += this.GetRebateEligibleIdentities(accountKey, ref ds, accessUser);
            // Tables[0] is read directly, which relies on a successful query having returned a
            // table.
            if (result.IsSuccess && (ds != null))
            {
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    // If a row's entitlement type fails to load, the row is skipped but its
                    // failure stays in the returned Result. The loop then continues, so identities
                    // on earlier and later rows are still added.
                    Identity item = new Identity
                    {
                        AccountContactKey = Converter.CastToInt(row["ACCOUNTCONTACTKEY"]),
                        EntitlementPercentage = Convert.ToDecimal(row["ENTITLEMENTPERCENTAGE"]),
                        ContactKey = Converter.CastToInt(row["CONTACTKEY"]),
                        IdentityKey = Converter.CastToInt(row["IDENTITYKEY"]),
                        EntitlementTypeObject = ServerApplication.NewComponent<IEntitlementType>(accessUser)
                    };
                    if (item.EntitlementTypeObject != null)
                    {
                        item.EntitlementTypeObject.EntitlementTypeKey = Converter.CastToInt(row["ENTITLEMENTTYPEKEY"]);
                        Result loadResult = item.EntitlementTypeObject.LoadByKey();
                        result += loadResult;
                        if (loadResult.IsSuccess)
                        {
                            item.EffectiveDate = Convert.ToDateTime(row["EFFECTIVEDATE"]);
                            if (row["EXPIREDATE"] != DBNull.Value)
                            {
                                item.ExpireDate = Convert.ToDateTime(row["EXPIREDATE"]);
                                // The rebate period ends at the earlier of the expire date and the
                                // billing period end. For example, a billing period ending on the
                                // 31st with an entitlement expiring on the 20th ends on the 20th.
                                // With the prorate-by-billing-period setting it ends on the 31st.
                                item.RebatePeriodTo = (pBillingIsSpecial || (item.ExpireDate.CompareTo(this._billingPeriodTo) >= 0)) ? this._billingPeriodTo : item.ExpireDate;
                            }
                            else
                            {
                                // A null expiry is stored as the default date, and the rebate runs
                                // to the billing period end.
                                item.ExpireDate = NullDefault.DateTimeDefault;
                                item.RebatePeriodTo = this._billingPeriodTo;
                            }
                            // The rebate period starts at the later of the effective date and the
                            // billing period start. When the setting is on, it starts at the
                            // period start.
                            item.RebatePeriodFrom = (pBillingIsSpecial || (item.EffectiveDate.CompareTo(this._billingPeriodFrom) <= 0)) ? this._billingPeriodFrom : item.EffectiveDate;
                            // The joins can yield several rows for one identity. The first row
                            // kept wins, and later rows with the same identity key are dropped.
                            if (!base.ContainsKey(item.IdentityKey))
                            {
                                base.Add(item.IdentityKey, item);
                            }
                            continue;
                        }
                        continue;
                    }
                    // Reached only when the entitlement type component could not be created. The
                    // error is added and the loop moves to the next row.
                    result += new Result(this, 2519980L, ResultSeverity.Error, "Unable to allocate EntitlementType Object in LoadRebateEligibleIdentities(). StackTrace=" + Environment.StackTrace + " AccountKey=" + accountKey);
                }
            }
            return result;
        }

        /// <summary>
        /// Runs the query with the account key and this list's billing period, filling the caller's
        /// DataSet.
        /// </summary>
        public Result GetRebateEligibleIdentities(int accountKey, ref DataSet rebateEligibleIdentites, IAccessUser accessUser)
        {
            Result result = Result.Success;
            DBParameterCollection parameters = new DBParameterCollection
            {
                new DBParameter("@AccountKey", accountKey, DbType.Int32),
                new DBParameter("@BillRunFromDate", this._billingPeriodFrom, DbType.DateTime),
                new DBParameter("@BillRunToDate", this._billingPeriodTo, DbType.DateTime)
            };
            result += DatabaseOperations.ExecuteSelectQuery(entitlementIdentitiesQuery, parameters, accessUser, ref rebateEligibleIdentites);
            return result;
        }
    }
}
