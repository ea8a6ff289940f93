/*
 * Selects the accounts that qualify for a penalty run and builds the SQL that fetches their
 * penalty detail one page of account keys at a time. The base class first calls LoadListPager,
 * which runs a key query grouped down to one row per AccountKey. For each page, GetNextBatch then
 * calls SetContextData, which stores the page's keys and a detail query limited to them on the
 * PenaltyContext. Both queries come from shared clause builders that add their named parameters to
 * the base Parameters collection while they render. The base clears that collection before each
 * build, so a query and its parameters must be produced together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Data.Paging;
using Welririx.Core.Data.Provider.Dialect;
using Welririx.Core.Security;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.AccountManagement
{
    /// <summary>
    /// Builds a collection of keys used to apply penalties
    /// </summary>
    public class PenaltyAccountManager : BaseAccountManager
    {
        public PenaltyAccountManager(PenaltyContext context)
            : base(context)
        {

        }

        /// <summary>
        /// Loads the list pager dynamically. Retrieves all AccountKeys eligible for penalty.
        /// </summary>
        /// <returns>ListPager object of all AccountKeys that are eligible for penalty.</returns>
        protected override ListPager<int> LoadListPager()
        {
            ListPager<Int32> _result;
            // The argument is evaluated before RunQuery runs, so building the query string first
            // fills Parameters with @RunDate, @Cycle and the other names it uses.
            DataTable dt = RunQuery(GetListPagerAccountKeysQuery());

            List<Int32> _accountList = null;
            if (dt != null)
            {
                _accountList = new List<Int32>();
                foreach (DataRow dr in dt.Rows)
                {
                    // Only the first column is read; the key query selects AccountKey alone.
                    _accountList.Add(dr[0].CastToInt());
                }
            }
            _result = new ListPager<int>(_accountList);
            return _result;
        }

        /// <summary>
        /// Sets the page retrieved from the List Pager in to the Penalty Context. In this implementation
        /// the Penalty cutoff query is passed in to actually retrieve the accounts and penalty information
        /// within the page provided.
        /// </summary>
        /// <param name="context">PenaltyContext where data will be stored</param>
        /// <param name="accountKeys">Page of account keys to retrieve</param>
        /// <returns></returns>
        protected override Result SetContextData(PenaltyContext context, IEnumerable<int> accountKeys)
        {
            context.AccountKeys = accountKeys;
            // The keys and the query are built from the same page, so FetchAccountsQuery always
            // matches AccountKeys.
            context.FetchAccountsQuery = GetPagedAccountsQuery(accountKeys);

            //reset penalty context parameters collection.
            context.Parameters = new DBParameterCollection();
            // The base cleared Parameters just before this call, and GetPagedAccountsQuery has
            // refilled it. Copying into a fresh collection therefore gives the context exactly
            // this page's parameters and nothing left over from the previous page.
            context.Parameters.AddRange(Parameters);

            return Result.Success;
        }

        private string GetPagedAccountsQuery(IEnumerable<Int32> accountKeys)
        {
            string queryName = "Result";
            // CreateParameters receives the commit number, the page's keys and the shared
            // Parameters collection. The query text holds only the names it returns, joined with
            // commas into the IN list.
            var parameterNames = HelperMethods.CreateParameters(Context.ClonedPenalty.CommitNumber, accountKeys, Parameters);

            // The outer SELECT reads from an inner derived table aliased by queryName. Unlike the
            // key query, the inner part joins AcctTran and uses the WHERE without the list-pager
            // extras. It is limited to this page's keys and keeps only groups that pass the HAVING
            // test. Cycle, route and group criteria are not repeated here; they take effect only
            // through which keys were paged.
            return string.Concat("SELECT ", GetPenaltySelectClause(queryName), "FROM ( ", GetPenaltyInnerSelectClause(), GetPenaltyInnerFromClause(),
                " INNER JOIN Billing.AcctTran AcctTran ON AcctTran.AccountKey = Bill.AccountKey AND AcctTran.LineItemKey = LineItem.LineItemKey ",
                GetPenaltyInnerWhereClause(false), " AND PagedAccounts.AccountKey IN (",
                string.Join(",", parameterNames.Select(x => x).ToArray()) + ") ",
                GetPenaltyInnerGroupByClause(), GetPenaltyInnerHavingClause(), ") ",
                queryName, " ", GetPenaltyGroupByClause(), GetPenaltyOrderByClause());
        }
        private string GetListPagerAccountKeysQuery()
        {

            // The inner query yields one row per qualifying account, bill and line item. The outer
            // GROUP BY collapses these to one row per AccountKey, so an account appears once in
            // the pager however many of its line items qualify.
            return "SELECT AccountKey " +
                " FROM ( " +
                "SELECT PagedAccounts.AccountKey, Bill.BillKey, LineItem.LineItemKey " +
                GetPenaltyInnerFromClause() + GetPenaltyInnerWhereClause(true) + GetListPagerAccountCriteria() +
                " GROUP BY PagedAccounts.AccountKey, Bill.BillKey, LineItem.LineItemKey" +
                " ) Result" +
                " GROUP BY ACCOUNTKEY ";
        }
        private string GetListPagerAccountCriteria()
        {

            var query = NullDefault.StringDefault;
            // This opens a parenthesis that is closed at the end of the method. Account status
            // must be A or F, compared through the dialect's upper-case rendering.
            query += " AND ( " + Dialect.RenderUpperExpression("PagedAccounts.ACCOUNTSTATUS", ArrayComparisonOperator.In, new string[] { "'A'", "'F'" });
            // A blank or whitespace-only code skips this filter; the group and subgroup checks
            // below follow the same rule.
            if (!Context.ClonedPenalty.BillingCycle.Code.Trim().Equals(string.Empty))
            {
                AddParameter(new DBParameter("@Cycle", Context.ClonedPenalty.BillingCycle.Code, System.Data.DbType.String));
                query += string.Format(" AND {0} ", Dialect.RenderUpperExpression("PagedAccounts.BILLINGCYCLE", "@Cycle"));
            }
            // Only route keys above 1 filter. GetPenaltyInnerFromClause adds the Route join under
            // the same test, so the two must change together or Route.RouteKey would name a table
            // that is not joined.
            if (Context.ClonedPenalty.Route.RouteKey > 1)
            {
                AddParameter(new DBParameter("@Route", Context.ClonedPenalty.Route.RouteKey, System.Data.DbType.Int32));
                query += " AND Route.RouteKey = @Route";
            }

            if (!Context.ClonedPenalty.AccountGroup.Code.Trim().Equals(string.Empty))
            {
                AddParameter(new DBParameter("@AcctGrp", Context.ClonedPenalty.AccountGroup.Code, System.Data.DbType.String));
                query += string.Format(" AND {0} ", Dialect.RenderUpperExpression("PagedAccounts.AcctGrp", "@AcctGrp"));
            }
            if (!Context.ClonedPenalty.AccountSubgroup.Code.Trim().Equals(string.Empty))
            {
                AddParameter(new DBParameter("@AcctSubGrp", Context.ClonedPenalty.AccountSubgroup.Code, System.Data.DbType.String));
                query += string.Format(" AND {0} ", Dialect.RenderUpperExpression("PagedAccounts.AcctSubGrp", "@AcctSubGrp"));
            }
            if (Context.ClonedPenalty.UserInfo.HasPurchasedServerLicense("Utility Billing"))
            {
                // Because AND binds tighter than OR in SQL, this branch is an alternative to the
                // whole status-and-filters group. An account with status F, final bill flag Y and
                // at least one unpaid bill qualifies whatever its cycle, route, group or subgroup.
                query += " OR ( " + Dialect.RenderUpperExpression("PagedAccounts.ACCOUNTSTATUS", "'F'");
                query += " AND " + Dialect.RenderUpperExpression("PagedAccounts.FINALBILLFLAG", "'Y'");
                query += " AND EXISTS (Select 1 from billing.bill where " + Dialect.RenderUpperExpression("paidstat", "'N'") + " and accountkey = PagedAccounts.AccountKey) ) ";
            }
            query += " ) ";
            return query;
        }

        private string GetPenaltySelectClause(string queryName)
        {
            // This correlated subquery takes the latest staged penalty date after the delinquent
            // date for the outer row's line item, reached through the queryName alias.
            // DelinquentDate is passed as the second argument of the null expression below, as the
            // fallback when no such date exists.
            string penaltyDateClause = string.Concat(" (SELECT MAX(PenaltyDate) FROM Billing.LineItemPenalty A INNER JOIN Billing.LineItemPenaltyStage B ON A.LineItemPenaltyKey = B.LineItemPenaltyKey ",
                                        " WHERE A.LineItemKey = ", queryName, ".LineItemKey AND PenaltyDate > DelinquentDate ) ");
            // Each payment column is the total minus the charge/adjustment part. For example, a
            // principal charge of 120 and another principal transaction of -20 give PRTotalCharge
            // 100 and PRCharge 120, so PRPayment is -20.
            return " AccountKey, BillTypeKey, BillKey, DelinquentDate, PenaltyDate, BillDate, BillPerFrDate, AppFeeKey, LineItemKey, " +
                " PenaltyCodeKey, PRCharge, PECharge, (PRTotalCharge - PRCharge) As PRPayment, (PETotalCharge - PECharge) As PEPayment, " +
                " PenaltyLineItemSetupKey, PaidStat, AccountNumber, ACCTGRP, ACCTSUBGRP, BILLINGCYCLE, TYPEINDICATOR, ONEOFFOPTIONINDICATOR, " +
                Dialect.RenderNullExpression(penaltyDateClause, "DelinquentDate") + " AS LastPenaltyDate ";
        }
        private string GetPenaltyGroupByClause()
        {
            // The outer grouping lists every raw column, including PRTotalCharge and
            // PETotalCharge, because the computed payment columns are derived from them.
            return " GROUP BY AccountKey, BillTypeKey, BillKey, DelinquentDate, PenaltyDate, BillDate, " +
                " BillPerFRDate, AppFeeKey, LineItemKey, PenaltyCodeKey, PRTotalCharge, PETotalCharge, PRCharge, PECharge, " +
                " PenaltyLineItemSetupKey, PaidStat, AccountNumber, ACCTGRP, ACCTSUBGRP, BILLINGCYCLE, PAIDSTAT, TYPEINDICATOR, ONEOFFOPTIONINDICATOR ";
        }
        private string GetPenaltyOrderByClause()
        {
            return " ORDER BY AccountKey, BillTypeKey, BillKey, LineItemKey ";
        }
        private string GetPenaltyInnerSelectClause()
        {
            // AddParameter skips names that are already present, so when the same name is added
            // twice the value added first is the one kept.
            AddParameter(new DBParameter("@TypeIndicator", (int)TransactionTypeIndicator.Penalty, DbType.Int32));
            AddParameter(new DBParameter("@TypeCharge", (int)TransactionType.Charge, DbType.Int32));
            AddParameter(new DBParameter("@TypeAdjustment", (int)TransactionType.Adjustment, DbType.Int32));
            AddParameter(new DBParameter("@DesignatorAccount", (int)ChargeDesignator.Account, DbType.Int32));
            AddParameter(new DBParameter("@DesignatorPrincipal", (int)ChargeDesignator.Principal, DbType.Int32));
            AddParameter(new DBParameter("@DesignatorSurcharge", (int)ChargeDesignator.Surcharge, DbType.Int32));
            AddParameter(new DBParameter("@DesignatorPenalty", (int)ChargeDesignator.Penalty, DbType.Int32));
            AddParameter(new DBParameter("@DesignatorPenaltyInterest", (int)ChargeDesignator.PenaltyInterest, DbType.Int32));
            // PenaltyDate falls back to Bill.DelinquentDate when the line item has none.
            // PenaltyLineItemSetupKey is the highest penalty-type setup linked to the bill type
            // that is effective on @RunDate. That subquery relies on GetPenaltyInnerWhereClause
            // having registered @RunDate.
            string query = "SELECT PagedAccounts.AccountKey, Bill.BillTypeKey, Bill.BillKey, Bill.DelinquentDate, Bill.BillDate, Bill.BillPerFRDate, AcctTran.AppFeeKey, " +
            " (CASE WHEN LineItem.PenaltyDate IS NULL THEN Bill.DelinquentDate" +
            " ELSE LineItem.PenaltyDate END) As PenaltyDate, " +
            " LineItem.LineItemKey, LineItemSetup.PenaltyCodeKey, " +
            " SUM(CASE WHEN AcctTran.TransactionDesignator IN (@DesignatorAccount,@DesignatorPrincipal,@DesignatorSurcharge)" +
            "   THEN AcctTran.TranAmt ELSE 0.00 END) As PRTotalCharge, " +
            " SUM(CASE WHEN AcctTran.TransactionDesignator IN (@DesignatorPenalty,@DesignatorPenaltyInterest)" +
            "   THEN AcctTran.TranAmt ELSE 0.00 END) As PETotalCharge, " +
            " SUM(CASE WHEN AcctTran.TransactionType IN (@TypeCharge,@TypeAdjustment) " +
            "   AND AcctTran.TransactionDesignator IN (@DesignatorAccount,@DesignatorPrincipal,@DesignatorSurcharge)" +
            " THEN AcctTran.TranAmt ELSE 0.00 END) As PRCharge, " +
            " SUM(CASE WHEN AcctTran.TransactionType IN (@TypeCharge,@TypeAdjustment) " +
            "   AND AcctTran.TransactionDesignator IN (@DesignatorPenalty,@DesignatorPenaltyInterest)" +
            " THEN AcctTran.TranAmt ELSE 0.00 END) As PECharge, " +
            " (SELECT MAX(LISU.LineItemSetupKey) " +
            " FROM Billing.LineItemSetup LISU INNER JOIN Billing.BillTypeLineItemSetup BTLISU ON (LISU.LineItemSetupKey = BTLISU.LineItemSetupKey) " +
            " WHERE BTLISU.BillTypeKey = Bill.BillTypeKey  AND LISU.TypeIndicator = @TypeIndicator AND LISU.Effdate <= @RunDate" +
            " AND ( LISU.Expdate >= @RunDate OR LISU.ExpDate IS NULL) " +
            " ) As PenaltyLineItemSetupKey, " +
            " LineItem.PaidStat, ";

            query += "AccountNumber, ACCTGRP, ACCTSUBGRP, BILLINGCYCLE, LineItemSetup.TYPEINDICATOR, LineItemSetup.ONEOFFOPTIONINDICATOR ";

            return query;
        }
        private string GetPenaltyInnerFromClause()
        {
            // Each account is joined to its bills, their line items and each line item's setup, so
            // a row of the inner query is one line item.
            string cutOffQuery = " FROM BILLING.ACCOUNT PagedAccounts " +
                                        " INNER JOIN Billing.Bill Bill ON Bill.AccountKey = PagedAccounts.AccountKey " ;

            cutOffQuery += " INNER JOIN Billing.LineItem LineItem ON LineItem.BillKey = Bill.BillKey " +
                        " INNER JOIN Billing.LineItemSetup LineItemSetup ON LineItemSetup.LineItemSetupKey = LineItem.LineItemSetupKey ";
            // Only the address entry at position 1 is joined, which ties each account to a single
            // route row.
            if (Context.ClonedPenalty.Route.RouteKey > 1)
            {
                cutOffQuery += " INNER JOIN METERMANAGEMENT_WATER.RTADDR RouteAddress ON RouteAddress.AddrKey = PagedAccounts.AddrKey AND RouteAddress.Position = 1 " +
                        " INNER JOIN METERMANAGEMENT_WATER.ROUTE Route ON Route.RouteKey = RouteAddress.RouteKey ";
            }
            return cutOffQuery;
        }
        private string GetPenaltyInnerWhereClause(bool isListPager)
        {
            AddParameter(new DBParameter("@RunDate", Context.ClonedPenalty.RunDate, System.Data.DbType.DateTime));
            // A row qualifies when the bill is not marked paid and the line item is neither
            // pending nor already penalized. Its delinquent date and its effective penalty date
            // must both be on or before @RunDate, its penalty code key must be above 1, and the
            // account's exemption field must be empty or null.
            string query = " WHERE " + Dialect.RenderUpperExpression("Bill.PaidStat", ComparisonOperator.NotEquals, "'Y'") +
                " AND " + Dialect.RenderUpperExpression("LineItem.PendType", "'N'") + " AND " + Dialect.RenderUpperExpression("LineItem.PenalizedFlag", "'N'") +
                " AND Bill.DelinquentDate <= @RunDate AND LineItemSetup.PenaltyCodeKey > 1 AND " + Dialect.RenderNullExpression("LineItem.PenaltyDate", "Bill.DelinquentDate") + " <= @RunDate " +
                " AND " + Dialect.RenderNullExpression("PagedAccounts.PENEXEMPT", "' '") + "=' ' ";

            // Only the key query also requires an unpaid line item and a posted bill. The paged
            // detail query passes false and skips these checks.
            if (isListPager)
            {
                query += " AND " + Dialect.RenderUpperExpression("LineItem.PaidStat", "'N'");
                query += " AND " + Dialect.RenderUpperExpression("Bill.PostedFlag", "'Y'");
            }
            // Keys of 1 or below mean no bill-type filter is applied.
            if (Context.ClonedPenalty.BillType.BillTypeKey > 1)
            {
                AddParameter(new DBParameter("@BillTypeKey", Context.ClonedPenalty.BillType.BillTypeKey, System.Data.DbType.Int32));
                query += " AND Bill.BillTypeKey = @BillTypeKey ";
            }
            if (Context.ClonedPenalty.RunType == PenaltyRunType.FromAppeal || Context.ClonedPenalty.RunType == PenaltyRunType.Automatic)
            {

                // GetEntityKey renders its condition into a separate collection. Its parameters
                // are then merged in, and any name already present is dropped.
                DBParameterCollection clonedParameters = new DBParameterCollection();
                query += " AND " + Context.ClonedPenalty.GetEntityKey(clonedParameters);
                CopyParamsIntoCollection(clonedParameters);
            }

            return query;
        }
        private string GetPenaltyInnerGroupByClause()
        {
            // AcctTran.AppFeeKey is part of the grouping, so one line item can produce several
            // rows, one per fee key.
            return " GROUP BY PagedAccounts.AccountKey, Bill.BillTypeKey, Bill.BillKey, Bill.DelinquentDate, Bill.BillDate, " +
                " Bill.BillPerFRDate, AcctTran.AppFeeKey, LineItem.PenaltyDate, LineItem.LineItemKey, LineItemSetup.PenaltyCodeKey, " +
                " LineItem.PaidStat, LineItemSetup.TYPEINDICATOR, LineItemSetup.ONEOFFOPTIONINDICATOR, AccountNumber, ACCTGRP, ACCTSUBGRP, BILLINGCYCLE ";
        }

        private string GetPenaltyInnerHavingClause()
        {
            // These repeat the names GetPenaltyInnerSelectClause registers. They are no-ops when
            // that method ran first, and they keep the HAVING clause usable on its own.
            AddParameter(new DBParameter("@DesignatorAccount", (int)ChargeDesignator.Account, DbType.Int32));
            AddParameter(new DBParameter("@DesignatorPrincipal", (int)ChargeDesignator.Principal, DbType.Int32));
            AddParameter(new DBParameter("@DesignatorSurcharge", (int)ChargeDesignator.Surcharge, DbType.Int32));
            AddParameter(new DBParameter("@TypeCharge", (int)TransactionType.Charge, DbType.Int32));
            AddParameter(new DBParameter("@TypeAdjustment", (int)TransactionType.Adjustment, DbType.Int32));
            AddParameter(new DBParameter("@DesignatorPenalty", (int)ChargeDesignator.Penalty, DbType.Int32));
            AddParameter(new DBParameter("@DesignatorPenaltyInterest", (int)ChargeDesignator.PenaltyInterest, DbType.Int32));
            // Only charges and adjustments count. A charge of 50 offset by an adjustment of -50
            // sums to 0, so that line item is dropped.
            return " HAVING Sum(CASE WHEN AcctTran.TransactionDesignator IN ( @DesignatorAccount,@DesignatorPrincipal,@DesignatorSurcharge, @DesignatorPenalty, @DesignatorPenaltyInterest ) " +
                   " AND AcctTran.TransactionType IN ( @TypeCharge,@TypeAdjustment ) THEN AcctTran.TranAmt ELSE 0.00 END) > 0 ";
        }

    }
}
