/*
 * Finds accounts that are not delinquency-exempt, have a listed account status, and have a
 * collections balance above zero; that balance counts the run's pending line items. Pages of those
 * account keys are turned into EnterCollectionsBatch instances. CreateListPager either pages the
 * single criteria account or loads all qualifying keys. Both the key-list query and the batch
 * query wrap GetDerivedTableQuery as derived table Main and apply the balance filter outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Statistics;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Core.Data.Paging;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement
{
    public class CollectionsEntryAccountManager : BaseAccountManager
    {
        protected ICollectionsRun CollectionsRun { get; private set; }

        public CollectionsEntryAccountManager(ICollectionsRun collectionsRun, IAccessUser accessUser, IAccountStatistics statistics)
            : base(accessUser, collectionsRun.CommitNumber, collectionsRun.DelinquencyRunCriteria, statistics)
        {
            CollectionsRun = collectionsRun;
        }

        /// <summary>
        /// Criteria account keys above 1 skip the database. The key is paged even if that account's
        /// balance is zero, because LoadListPager's balance filter is not applied.
        /// </summary>
        protected override ListPager<int> CreateListPager()
        {
            ListPager<int> pager;
            if (CollectionsRun.DelinquencyRunCriteria.Account.AccountKey > 1)
            {
                pager = new ListPager<int>(new List<int> { CollectionsRun.DelinquencyRunCriteria.Account.AccountKey });
            }
            else
            {
                pager = LoadListPager();
            }

            return pager;
        }

        /// <summary>
        /// Every page gets a query-backed batch. There is no preloaded-delinquency path here.
        /// </summary>
        protected override IAccountBatch CreateAccountBatch(List<int> accountKeys)
        {
            return new EnterCollectionsBatch(accountKeys, GetAccounts(accountKeys), BuildParameters(accountKeys), CollectionsRun);
        }

        #region Data Query Implementation

        /// <summary>
        /// The balance filter sits in the outer query because COLLECTIONSBALANCE is an alias
        /// defined inside Main. An account with a balance of 0.00 or below is excluded.
        /// </summary>
        private ListPager<int> LoadListPager()
        {
            IDataReader reader = null;
            List<int> idKeys = new List<int>();
            string query = " SELECT AccountKey FROM (" + GetDerivedTableQuery(new List<int>()) + ") Main WHERE CollectionsBalance > 0.00 GROUP BY AccountKey";
            DataServices.ExecSQL(AccessUser.GetProvider(), query, BuildParameters(new List<int>()), out reader).Assert();
            using (reader)
            {
                while (reader.Read())
                {
                    idKeys.Add(Convert.ToInt32(reader["AccountKey"]));
                }                
            }
              
            return new ListPager<int>(idKeys);                   
        }

        /// <summary>
        /// Returns one row per account with only the key and balance, which are the columns
        /// EnterCollectionsBatch reads by name.
        /// </summary>
        protected string GetAccounts(IEnumerable<int> accountKeys)
        {
            return "SELECT AccountKey, CollectionsBalance  FROM (" + GetDerivedTableQuery(accountKeys) + ") Main " +
                   " WHERE CollectionsBalance > 0.00";
        }

        private string GetDerivedTableQuery(IEnumerable<int> accountKeys)
        {
            var query = new System.Text.StringBuilder();

            query.Append("SELECT Account.ACCOUNTKEY, ");

            var balanceSource = new AccountBalance(this.AccessUser, System.DateTime.Now);

            query.Append(" ( ");
            // The pending items counted here are the run's own LineItems, passed to AccountBalance
            // as they are.
            query.Append(balanceSource.FetchCollectionsBalanceQueryIncludingPendingLineItems("Account.AccountKey", CollectionsRun.LineItems));
            query.Append(" ) AS COLLECTIONSBALANCE ");
            query.Append("FROM BILLING.ACCOUNT Account ");
            query.Append("WHERE ");
            // Both columns are compared in upper case: the exemption flag against 'N', and the
            // status against the quoted codes in the array.
            query.Append(Dialect.RenderUpperExpression("Account.DELINQUENCYEXEMPTFLAG", ComparisonOperator.Equal, "'N'") + " AND " +
                         Dialect.RenderUpperExpression("Account.ACCOUNTSTATUS", ArrayComparisonOperator.In, new String[] { "'A', 'F'" }));
            // The criteria account overrides the page's key list. Page keys are inlined, so [7, 9]
            // becomes "IN (7,9)".
            if (CollectionsRun.DelinquencyRunCriteria.Account.AccountKey > 1)
            {
                query.Append(" AND Account.AccountKey=@AccountKey ");
            }
            else if (accountKeys.Count() > 0)
            {
                query.Append(" AND Account.AccountKey IN (" + string.Join(",", accountKeys.Select(x => x.ToString()).ToArray()) + ")");
            }

            // Leaves one row per account.
            query.Append("GROUP BY Account.ACCOUNTKEY ");

            return query.ToString();
        }

        protected DBParameterCollection BuildParameters(IEnumerable<int> accountKeys)
        { 
            DBParameterCollection list = new DBParameterCollection();
            list.Add(new DBParameter("@TranDate", DateTime.Now, DbType.DateTime));
            list.Add(new DBParameter("@PastDueDate", DateTime.Now, DbType.DateTime));
            if (CollectionsRun.DelinquencyRunCriteria.Account.AccountKey > 1)
            {
                list.Add(new DBParameter("@AccountKey", CollectionsRun.DelinquencyRunCriteria.Account.AccountKey, DbType.Int32));
            }
            return list;
        }
        #endregion
    }    
}
