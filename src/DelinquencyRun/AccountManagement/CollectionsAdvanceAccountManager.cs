/*
 * Finds accounts with a collections, address lien or parcel lien key on a delinquency row. It
 * hands pages of their keys to AdvanceCollectionsBatch. CreateListPager either pages the single
 * criteria account or runs LoadListPager over all qualifying accounts. GetDerivedTableQuery is the
 * shared core: both the key-list query and the per-batch row query wrap it as a derived table
 * named Main. BuildParameters supplies the placeholders that the derived query uses.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Statistics;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Data.Paging;

#endregion

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement
{
    public class CollectionsAdvanceAccountManager : BaseAccountManager
    {
        protected ICollectionsRun CollectionsRun { get; private set; }

        public CollectionsAdvanceAccountManager(ICollectionsRun collectionsRun, IAccessUser accessUser, IAccountStatistics statistics)
            : base(accessUser, collectionsRun.CommitNumber, collectionsRun.DelinquencyRunCriteria, statistics)
        {
            CollectionsRun = collectionsRun;
        }

        /// <summary>
        /// Any positive criteria account key skips the database and yields a one-key pager. A key
        /// of exactly 1 is therefore paged, while BuildParameters and GetDerivedTableQuery only
        /// filter on keys above 1.
        /// </summary>
        protected override ListPager<int> CreateListPager()
        {
            ListPager<int> pager;
            if (CollectionsRun.DelinquencyRunCriteria.Account.AccountKey > 0)
            {
                pager = new ListPager<int>(new List<int> {CollectionsRun.DelinquencyRunCriteria.Account.AccountKey});
            }
            else
            {
                pager = LoadListPager();    
            }
            
            return pager;
        }

        /// <summary>
        /// Calls the derived query with an empty key list, so only the criteria account and
        /// delinquency key can narrow it. Grouping by AccountKey returns each account once even
        /// when it has several delinquency rows. The reader is disposed by the using block.
        /// </summary>
        private ListPager<int> LoadListPager()
        {
            IDataReader reader = null;       
            string query = " SELECT AccountKey FROM (" + GetDerivedTableQuery(new List<int>()) + ") Main GROUP BY AccountKey";
            DataServices.ExecSQL(AccessUser.GetProvider(), query, BuildParameters(new List<int>()), out reader).Assert();
            var acctKeys = new List<int>();
            using (reader)
            {
                while (reader.Read())
                {
                    acctKeys.Add(Convert.ToInt32(reader["AccountKey"]));
                }                
            }
              
            return new ListPager<int>(acctKeys);
        }

        /// <summary>
        /// If the criteria's delinquency is not loaded, returns a query-backed batch for this
        /// page's keys. Otherwise the run-only batch ignores accountKeys and works on the preloaded
        /// delinquency.
        /// </summary>
        protected override IAccountBatch CreateAccountBatch(List<int> accountKeys)
        {
            if(CollectionsRun.DelinquencyRunCriteria.AccountDelinquency.IsLoaded == false)
            {
                return new AdvanceCollectionsBatch(accountKeys, GetAccounts(accountKeys), BuildParameters(accountKeys), CollectionsRun);    
            }
            
            return new AdvanceCollectionsBatch(CollectionsRun);
            
        }

        #region Data Query Implementation

        protected DBParameterCollection BuildParameters(IEnumerable<int> accountKeys)
        { 
            DBParameterCollection list = new DBParameterCollection();
            list.Add(new DBParameter("@TranDate", DateTime.Now, DbType.DateTime));
            list.Add(new DBParameter("@PastDueDate", DateTime.Now, DbType.DateTime));

            if (CollectionsRun.DelinquencyRunCriteria.Account.AccountKey > 1)
            {
                list.Add(new DBParameter("@AccountKey",  CollectionsRun.DelinquencyRunCriteria.Account.AccountKey, DbType.Int32));
            }

            if (CollectionsRun.AccountDelinquencyKey > 1)
            {
                list.Add(new DBParameter("@AccountDelinquencyKey", CollectionsRun.AccountDelinquencyKey, DbType.Int32));
            }

            // The single characters are converted to strings and bound as three string parameters.
            list.Add(new DBParameter("@AddressLien", Converter.CastToString('L'), DbType.String));
            list.Add(new DBParameter("@ParcelLien", Converter.CastToString('P'), DbType.String));
            list.Add(new DBParameter("@Collection", Converter.CastToString('C'), DbType.String));

            return list;
        }

        /// <summary>
        /// Projects the derived table onto the columns AdvanceCollectionsBatch reads by name. The
        /// result has one row per delinquency, not per account.
        /// </summary>
        protected string GetAccounts(IEnumerable<int> accountKeys)
        {       
           return "SELECT AccountKey, ACCOUNTDELINQUENCYKEY, COLLECTIONSKEY, ADDRESSLIENKEY, PARCELLIENKEY, MILESTONEENTRYDATE, " +
                   " DELINQUENCYENTRYDATE, DELINQUENCYENTRYAMOUNT, EXTENSION, MILESTONEKEY, MILESTONEDUEDATE, HOLDFLAG, " +
                   " DELINQUENCYLEVEL, CollectionsBalance  FROM (" + GetDerivedTableQuery(accountKeys) + ") Main ";
        }

        /// <summary>
        /// Joins accounts to their delinquency rows under the alias Bill. For each account it
        /// computes a collections balance subquery from AccountBalance, which includes pending line
        /// items selected by the pendingState condition.
        /// </summary>
        private string GetDerivedTableQuery(IEnumerable<int> accountKeys)
        {
            var query = new System.Text.StringBuilder();

            query.Append("SELECT Account.ACCOUNTKEY, ACCOUNTDELINQUENCYKEY, COLLECTIONSKEY, ADDRESSLIENKEY, PARCELLIENKEY, MILESTONEENTRYDATE, ");
            query.Append("DELINQUENCYENTRYDATE, DELINQUENCYENTRYAMOUNT, EXTENSION, MILESTONEKEY, MILESTONEDUEDATE, DELINQUENCYLEVEL, HOLDFLAG, ");

            var balanceSource = new AccountBalance(this.AccessUser, System.DateTime.Now);
            
            string pendingState = NullDefault.StringDefault;
            // This condition names the alias Bill. It only makes sense inside this query, where
            // ACCOUNTDELINQUENCY is joined as Bill, so pending items count only when one of their
            // keys matches the row's.
            pendingState = " AND ( LIPendingState.COLLECTIONSKEY = Bill.COLLECTIONSKEY OR LIPendingState.ADDRESSLIENKEY = Bill.ADDRESSLIENKEY OR LIPendingState.PARCELLIENKEY = Bill.PARCELLIENKEY ) ";

            query.Append(" ( ");
            query.Append(balanceSource.FetchCollectionsBalanceQueryIncludingPendingLineItems("Account.AccountKey", pendingState));
            query.Append(" ) AS COLLECTIONSBALANCE ");           
            query.Append("FROM BILLING.ACCOUNT Account INNER JOIN BILLING.ACCOUNTDELINQUENCY Bill ON Account.AccountKey=Bill.AccountKey ");
            query.Append("WHERE ");
            
            // Keys above 1 count as present. A row whose three keys are all 1 or less is excluded.
            query.Append(" ( Bill.ADDRESSLIENKEY > 1 OR Bill.PARCELLIENKEY > 1 OR Bill.COLLECTIONSKEY > 1) ");
            // The criteria account takes precedence over the page's key list, and with neither,
            // all qualifying accounts match. Page keys are written inline, so [12, 40] becomes "IN
            // (12,40)".
            if (CollectionsRun.DelinquencyRunCriteria.Account.AccountKey > 1)
            {
                query.Append(" AND Account.AccountKey=@AccountKey ");
            }
            else if (accountKeys.Count() > 0)
            {
                query.Append(" AND Account.AccountKey IN (" + string.Join(",", accountKeys.Select(x => x.ToString()).ToArray()) + ")");
            }

            // Narrows the result to one delinquency when the run names one. The key is bound from
            // BuildParameters.
            if (CollectionsRun.AccountDelinquencyKey > 1)
            {
                query.Append("  AND Bill.ACCOUNTDELINQUENCYKEY = @AccountDelinquencyKey"); 
            }

            // Grouping on every selected column, including the delinquency key, leaves one row per
            // delinquency.
            query.Append(" GROUP BY Account.ACCOUNTKEY, ACCOUNTDELINQUENCYKEY, COLLECTIONSKEY, ADDRESSLIENKEY, PARCELLIENKEY, MILESTONEENTRYDATE, ");
            query.Append(" DELINQUENCYENTRYDATE, DELINQUENCYENTRYAMOUNT, EXTENSION, MILESTONEKEY, MILESTONEDUEDATE, DELINQUENCYLEVEL, HOLDFLAG ");

            return query.ToString();
        }

        #endregion
    }
}
