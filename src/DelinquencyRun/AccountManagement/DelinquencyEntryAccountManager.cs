/*
 * Picks the accounts a delinquency entry run should process and builds the SQL that loads each
 * batch's delinquent balances. CreateListPager uses the run's explicit account list when there is
 * one; otherwise it runs a query assembled from GetAccountCriteriaFromClause, GetBillTypeCriteria
 * and GetAccountCriteria. CreateAccountBatch then gives an EnterDelinquencyBatch the batch keys,
 * the balance query from GetBatchAccountData and that query's parameters. The query builders share
 * the Parameters collection: each entry point replaces it with a new one, and the builders add
 * their values to it while producing SQL text, so the text and its parameters must be built
 * together and passed on as a pair. A key of 1 or less or a blank code means that filter is not
 * set.
 */
namespace Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;

    using Welririx.Billing.BatchProcesses.DelinquencyRun.Statistics;
    using Welririx.Billing.BillingCommon;
    using Welririx.Core;
    using Welririx.Core.AccessControl;
    using Welririx.Core.Data;
    using Welririx.Core.Data.Paging;

    public class DelinquencyEntryAccountManager : BaseAccountManager
    {
        /// <summary>
        /// Gets or sets the parameters.
        /// </summary>
        /// <value>The parameters.</value>
        protected DBParameterCollection Parameters { get; set; }
        /// <summary>
        /// Gets the delinquency run.
        /// </summary>
        /// <value>The delinquency run.</value>
        protected IDelinquencyRun DelinquencyRun { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DelinquencyEntryAccountManager"/> class.
        /// </summary>
        /// <param name="delinquencyRun">The delinquency run.</param>
        /// <param name="accessUser">The access user.</param>
        /// <param name="statistics">The statistics.</param>
        public DelinquencyEntryAccountManager(IDelinquencyRun delinquencyRun, IAccessUser accessUser, IAccountStatistics statistics)
            : base(accessUser, delinquencyRun.CommitNumber, delinquencyRun.DelinquencyRunCriteria, statistics)
        {
            // The run supplies the base settings (commit number and criteria) and, through this
            // property, the filters the query builders read.
            DelinquencyRun = delinquencyRun;
        }

        /// <summary>
        /// Creates the list pager.
        /// </summary>
        /// <returns>ListPager for the accounts.</returns>
        protected override ListPager<int> CreateListPager()
        {
            ListPager<int> listPager;
            //if acct list present use that 
            if (DelinquencyRun.Accounts.Count > 0)
            {
                // An explicit account list takes priority over all criteria; its keys are copied
                // into a new list, so later changes to DelinquencyRun.Accounts do not alter the
                // pager.
                listPager = new ListPager<int>(new List<int>(DelinquencyRun.Accounts.ToArray()));
            }
            //OR run query using criteria and load list
            else
            {
                // With no explicit list, the candidate accounts come from the criteria query.
                listPager = LoadListPager();
            }
            return listPager;
        }

        private ListPager<int> LoadListPager()
        {
            IDataReader objReader = null;
            List<int> arrPageAccounts = new List<int>();
            // A fresh collection must exist before GetListPagerQuery runs, because building the
            // query adds its parameters here; arguments are evaluated left to right, so the query
            // is built before Parameters is read for the call.
            Parameters = new DBParameterCollection();
            DataServices.ExecSQL(AccessUser.GetProvider(), GetListPagerQuery(), Parameters, out objReader).Assert();
            // The using block disposes the reader even if a conversion below throws.
            using (objReader)
            {
                while (objReader.Read())
                {
                    // The query selects DISTINCT account keys, so each account appears once in the
                    // pager.
                    arrPageAccounts.Add(
                        Convert.ToInt32(objReader["AccountKey"]));
                }
            }

            return new ListPager<int>(arrPageAccounts);
        }

        /// <summary>
        /// Creates the account batch.
        /// </summary>
        /// <param name="accountKeys">The account keys.</param>
        /// <returns>IAccountBatch</returns>
        protected override IAccountBatch CreateAccountBatch(List<int> accountKeys)
        {
            // Each batch starts a new parameter collection that GetBatchAccountData fills while
            // building its SQL; the same collection is passed on, so the batch SQL and its values
            // stay matched and names from earlier batches cannot clash.
            Parameters = new DBParameterCollection();

            return new EnterDelinquencyBatch(accountKeys, GetBatchAccountData(accountKeys), Parameters, DelinquencyRun);
        }

        private string GetListPagerQuery()
        {
            // Selects accounts that have a bill with PAIDSTAT N whose delinquent date is on or
            // before the current database date, on a bill type that passes GetBillTypeCriteria,
            // and that have no ACCOUNTDELINQUENCY row with all three lien and collections keys
            // equal to 1 on a non-exempt bill type. {0} adds route and reading-cycle joins, {3}
            // extends the BILLTYPE join and {5} is appended after the NOT EXISTS; {0} is built
            // before {5}, which may filter on the Route and WaterCycle aliases that {0}
            // introduces.
            return
            string.Format(@"
SELECT DISTINCT ACCOUNT.ACCOUNTKEY
FROM   BILLING.ACCOUNT ACCOUNT {0}
       INNER JOIN BILLING.BILL BILL ON BILL.ACCOUNTKEY = ACCOUNT.ACCOUNTKEY
            AND BILL.DELINQUENTDATE <= {1} AND {2}
       INNER JOIN BILLING.BILLTYPE BILLTYPE ON BILL.BILLTYPEKEY = BILLTYPE.BILLTYPEKEY {3}
WHERE  NOT EXISTS (SELECT 0
                   FROM   BILLING.ACCOUNTDELINQUENCY AD
                          INNER JOIN BILLING.BILLTYPE BILLTYPE2
                            ON AD.BILLTYPEKEY = BILLTYPE2.BILLTYPEKEY AND {4}
                   WHERE  ACCOUNT.ACCOUNTKEY = AD.ACCOUNTKEY
                          AND AD.ADDRESSLIENKEY = 1
                          AND AD.PARCELLIENKEY = 1
                          AND AD.COLLECTIONSKEY = 1) {5}",
                             GetAccountCriteriaFromClause(),
                             Dialect.RenderCurrentDateFunction(),
                             Dialect.RenderUpperExpression("bill.PAIDSTAT", "'N'"),
                             GetBillTypeCriteria(),
                             Dialect.RenderUpperExpression("BILLTYPE2.DELINQUENCYEXEMPTFLAG", "'N'"),
                             GetAccountCriteria(null));
        }

        /// <summary>
        /// Per account and bill type, sums transaction amounts on line items with PENDTYPE and
        /// PAIDSTAT N, on unpaid bills past their delinquent date. It skips pairs already in
        /// ACCOUNTDELINQUENCY with all three keys 1, line items whose setup is delinquency exempt,
        /// and bill types excluded by GetBillTypeCriteria. The null function turns an empty sum
        /// into 0, and HAVING keeps only positive totals: transactions of 120 and -120 sum to 0, so
        /// that pair is dropped. Rows are ordered by account key.
        /// </summary>
        private string GetBatchAccountData(IEnumerable<int> accountKeys)
        {
            // Each account key becomes a parameter in Parameters, and the returned names form the
            // IN list at {3}; this runs before string.Format, so these parameters are added before
            // the bill-type ones.
            string[] parameterNames = Welririx.Billing.BillingCommon.HelperMethods.CreateParameters(DelinquencyRun.CommitNumber, accountKeys, Parameters);

            return string.Format(
                @"
SELECT BILL.ACCOUNTKEY,
       BILL.BILLTYPEKEY,
       {0}(Sum(at.TranAmt), 0) AS DelinquentBalance
FROM   billing.bill
       INNER JOIN billing.lineitem li ON li.billkey = bill.billkey AND {1} AND {2}
       INNER JOIN billing.accttran at ON li.lineitemkey = at.lineitemkey
WHERE  bill.accountkey IN ( {3} )
       AND bill.delinquentdate <= {4}
       AND {5}
       AND NOT EXISTS (SELECT 1
                       FROM   billing.accountdelinquency ad
                       WHERE  bill.accountkey = ad.accountkey
                              AND bill.billtypekey = ad.billtypekey
                              AND addresslienkey = 1 AND parcellienkey = 1 AND collectionskey = 1)
       AND NOT EXISTS (SELECT 1
                       FROM   BILLING.LINEITEMSETUP LIS
                       WHERE  LIS.LINEITEMSETUPKEY = li.LINEITEMSETUPKEY AND {6})
       AND EXISTS (SELECT 1
                   FROM   BILLING.BILLTYPE BILLTYPE
                   WHERE  BILLTYPE.billtypekey = bill.billtypekey {7})
GROUP  BY BILL.ACCOUNTKEY,
          BILL.BILLTYPEKEY
HAVING {0}(Sum(at.TranAmt), 0) > 0
ORDER  BY BILL.accountkey ",
                Dialect.RenderNullFunction(),
                Dialect.RenderUpperExpression("li.PENDTYPE", "'N'"),
                Dialect.RenderUpperExpression("li.PAIDSTAT", "'N'"),
                string.Join(",", parameterNames.Select(x => x).ToArray()),
                Dialect.RenderCurrentDateFunction(),
                Dialect.RenderUpperExpression("bill.PAIDSTAT", "'N'"),
                Dialect.RenderUpperExpression("LIS.DELINQUENCYEXEMPTFLAG", "'Y'"),
                GetBillTypeCriteria());
        }

        /// <summary>
        /// Returns extra joins for the list query. The route tables are joined when a route key
        /// above 1 or a reading-cycle code is set, and the reading-cycle table is joined when a
        /// cycle code is set. GetAccountCriteria filters on the Route and WaterCycle aliases under
        /// the same conditions, so the two methods must change together.
        /// </summary>
        private string GetAccountCriteriaFromClause()
        {
            StringBuilder sb = new StringBuilder();
            if (DelinquencyRun.WaterMeterAddressRoute.RouteKey > 1)
            {
                sb.Append(" INNER JOIN METERMANAGEMENT_WATER.RTADDR RouteAddress ON RouteAddress.AddrKey = Account.AddrKey ");
                sb.Append(" INNER JOIN METERMANAGEMENT_WATER.ROUTE Route ON Route.RouteKey = RouteAddress.RouteKey ");
            }
            if (DelinquencyRun.WaterMeterReadingCycle.Code.Trim() != string.Empty)
            {
                // The route tables are needed to reach the reading cycle, but they are added here
                // only if the route branch above did not already add them, so no alias is declared
                // twice.
                if (DelinquencyRun.WaterMeterAddressRoute.RouteKey <= 1)
                {
                    sb.Append(" INNER JOIN METERMANAGEMENT_WATER.RTADDR RouteAddress ON RouteAddress.AddrKey = Account.AddrKey ");
                    sb.Append(" INNER JOIN METERMANAGEMENT_WATER.ROUTE Route ON Route.RouteKey = RouteAddress.RouteKey ");
                }
                sb.Append(" INNER JOIN METERMANAGEMENT_WATER.READINGCYCLE WaterCycle ON WaterCycle.Code = Route.ReadingCycle ");
            }
            return sb.ToString();
        }

        private string GetBillTypeCriteria()
        {
            StringBuilder sb = new StringBuilder();
            // The bill-type exemption filter always applies; the result starts with AND, so it can
            // be appended to a join condition in the list query or to the EXISTS clause in the
            // batch query.
            sb.Append(" AND " + Dialect.RenderUpperExpression("BILLTYPE.DELINQUENCYEXEMPTFLAG", "'N'"));
            // A list of bill types takes priority over the single BillType; with an empty list and
            // a key of 1 or less, only the exemption filter remains.
            if (DelinquencyRun.BillTypes.Count > 0)
            {
                string[] parameterNames = Welririx.Billing.BillingCommon.HelperMethods.CreateParameters("@BillTypeKey", DelinquencyRun.BillTypes.Count, DelinquencyRun.BillTypes, Parameters);
                sb.Append(" AND BILLTYPE.BillTypeKey IN (" + string.Join(",", parameterNames.Select(x => x).ToArray()) + ")");
            }
            else if (DelinquencyRun.BillType.BillTypeKey > 1)
            {
                Parameters.Add(new DBParameter("@BillTypeKey", DelinquencyRun.BillType.BillTypeKey, DbType.Int32));
                sb.Append(" AND BILLTYPE.BillTypeKey=@BillTypeKey ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the account filter for the list query. A specific account key above 1 narrows the
        /// query to that account, with status A or F and not exempt. A non-null key list becomes an
        /// IN list of parameters. Otherwise the run's search criteria are used.
        /// </summary>
        private string GetAccountCriteria(IEnumerable<int> accountKeys)
        {
            StringBuilder sb = new StringBuilder();
            //if account kay passed
            if (this.DelinquencyRun.DelinquencyRunCriteria.Account.AccountKey > 1)
            {
                Parameters.Add(new DBParameter("@AccountKey", DelinquencyRun.DelinquencyRunCriteria.Account.AccountKey, DbType.Int32));
                sb.Append(" AND Account.AccountKey=@AccountKey ");
                sb.Append(" AND " + Dialect.RenderUpperExpression("ACCOUNT.ACCOUNTSTATUS", ArrayComparisonOperator.In, new string[] { "'A'", "'F'" }));
                sb.Append(" AND " + Dialect.RenderUpperExpression("ACCOUNT.delinquencyexemptflag", "'N'"));
            }
            else if (accountKeys != null)
            {
                string[] parameterNames = Welririx.Billing.BillingCommon.HelperMethods.CreateParameters(DelinquencyRun.CommitNumber, accountKeys, Parameters);
                sb.Append(" AND Account.AccountKey IN (" + string.Join(",", parameterNames.Select(x => x).ToArray()) + ")");
            }
            //if account key not passed then use search criteria
            else
            {
                // This parenthesis, closed at the end of the branch, groups the search filters
                // with the optional final-bill alternative, so that OR cannot break out of the
                // outer query's AND chain.
                sb.Append(" AND ( " + Dialect.RenderUpperExpression("ACCOUNT.ACCOUNTSTATUS", ArrayComparisonOperator.In, new string[] { "'A'", "'F'" }));
                sb.Append(" AND " + Dialect.RenderUpperExpression("ACCOUNT.delinquencyexemptflag", "'N'"));
                // Each code is trimmed, and only a non-blank value adds a filter; for example,
                // area " N1 " adds parameter @AccountArea with value "N1".
                if (!DelinquencyRun.AccountArea.Code.Trim().Equals(string.Empty))
                {
                    Parameters.Add(new DBParameter("@AccountArea", this.DelinquencyRun.AccountArea.Code.Trim()));
                    sb.Append(" AND " + Dialect.RenderUpperExpression("ACCOUNT.AREA", "@AccountArea"));
                }
                if (!DelinquencyRun.AccountClass.Code.Trim().Equals(string.Empty))
                {
                    Parameters.Add(new DBParameter("@AccountClass", this.DelinquencyRun.AccountClass.Code.Trim()));
                    sb.Append(" AND " + Dialect.RenderUpperExpression("ACCOUNT.ACCTCLASS", "@AccountClass"));
                }
                if (!DelinquencyRun.AccountBillingCycle.Code.Trim().Equals(string.Empty))
                {
                    Parameters.Add(new DBParameter("@BillingCycle", this.DelinquencyRun.AccountBillingCycle.Code.Trim()));
                    sb.Append(" AND " + Dialect.RenderUpperExpression("ACCOUNT.BILLINGCYCLE", "@BillingCycle"));
                }
                if (!DelinquencyRun.AccountGroup.Code.Trim().Equals(string.Empty))
                {
                    Parameters.Add(new DBParameter("@AccountGroup", this.DelinquencyRun.AccountGroup.Code.Trim()));
                    sb.Append(" AND " + Dialect.RenderUpperExpression("ACCOUNT.ACCTGRP", "@AccountGroup"));
                }
                if (!DelinquencyRun.AccountSubGroup.Code.Trim().Equals(string.Empty))
                {
                    Parameters.Add(new DBParameter("@AccountSubGroup", this.DelinquencyRun.AccountSubGroup.Code.Trim()));
                    sb.Append(" AND " + Dialect.RenderUpperExpression("ACCOUNT.ACCTSUBGRP", "@AccountSubGroup"));
                }
                // The WATERCYCLE alias filtered here exists only because
                // GetAccountCriteriaFromClause adds the reading-cycle join under the same
                // condition; the same holds for ROUTE below.
                if (!DelinquencyRun.WaterMeterReadingCycle.Code.Trim().Equals(string.Empty))
                {
                    Parameters.Add(new DBParameter("@WaterCycle", DelinquencyRun.WaterMeterReadingCycle.Code.Trim()));
                    sb.Append(" AND " + Dialect.RenderUpperExpression("WATERCYCLE.CODE", "@WaterCycle"));
                }
                if (DelinquencyRun.WaterMeterAddressRoute.RouteKey > 1)
                {
                    Parameters.Add(new DBParameter("@RouteKey", DelinquencyRun.WaterMeterAddressRoute.RouteKey, DbType.Int32));
                    sb.Append(" AND ROUTE.ROUTEKEY=@RouteKey ");
                }
                // With this server license, an account also qualifies if its status is F, its
                // final bill flag is Y, it is not exempt and it has a bill with PAIDSTAT N.
                // Because AND binds tighter than OR, this alternative is not narrowed by the area,
                // class, cycle, group, route or status filters above.
                if (DelinquencyRun.UserInfo.HasPurchasedServerLicense("Utility Billing"))
                {
                    sb.Append(" OR ( " + Dialect.RenderUpperExpression("ACCOUNT.ACCOUNTSTATUS", "'F'"));
                    sb.Append(" AND " + Dialect.RenderUpperExpression("ACCOUNT.FINALBILLFLAG", "'Y'"));
                    sb.Append(" AND " + Dialect.RenderUpperExpression("ACCOUNT.DELINQUENCYEXEMPTFLAG", "'N'"));
                    sb.Append("  AND EXISTS (Select 1 from billing.bill where " + Dialect.RenderUpperExpression("paidstat", "'N'") + " and accountkey = ACCOUNT.AccountKey) )");
                }
              
                sb.Append(" ) ");
            }
            return sb.ToString();
        }
    }
}
