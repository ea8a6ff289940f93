/*
 * Chooses the accounts a delinquency advance run works on and builds the SQL that loads their
 * delinquency rows with balances. CreateListPager settles the account keys first: a single account
 * named in the criteria, the run's own account list, or a query over ACCOUNTDELINQUENCY.
 * CreateAccountBatch then builds a per-batch query through GetAccounts. Both queries share the
 * filters from GetQueryCriteria, which also adds its parameters to the collection it is given, so
 * each query needs its own collection. For some run types, the Billing configuration decides
 * whether held delinquencies are left out.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;
using Welririx.Billing.BatchProcesses.DelinquencyRun.Statistics;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.ConfigurationNew.Derived.Billing;
using Welririx.Core.Data;
using Welririx.Core.Data.Paging;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.AccountManagement
{
    public class DelinquencyAdvanceAccountManager : BaseAccountManager
    {

        #region Public Constructors

        public DelinquencyAdvanceAccountManager(
            IDelinquencyRun delinquencyRun,
            IAccessUser accessUser,
            IAccountStatistics statistics) :
            base(accessUser, ((IDelinquencyRunBase)delinquencyRun).CommitNumber, delinquencyRun.DelinquencyRunCriteria, statistics)
        {
            DelinquencyRun = delinquencyRun;
        }
        #endregion
        #region Public Properties

        protected IDelinquencyRun DelinquencyRun { get; private set; }

        /// <summary>
        /// True when the Billing config or its Delinquency section is missing; otherwise the config
        /// flag decides. The config is fetched again on every read.
        /// </summary>
        protected bool CanAutoDecrementAndResolveHolds
        {
            get
            {
                var billingConfig = (BillingConfig)Welririx.Core.ServerApplication.ConfigContext.GetConfig("Billing");
                return billingConfig == null || billingConfig.Delinquency == null
                    || billingConfig.Delinquency.CanAutoDecrementResolveHolds;
            }
        }

        #endregion

        #region BaseAccountManager
        protected override ListPager<int> CreateListPager()
        {
            ListPager<int> listPager;
            // Precedence is a positive criteria account key, then the run's explicit account list,
            // and only then a database query.
            if (DelinquencyRun.DelinquencyRunCriteria.Account.AccountKey > 0)
            {
                listPager = new ListPager<int>(new List<int> { DelinquencyRun.DelinquencyRunCriteria.Account.AccountKey });
            }
            else if (DelinquencyRun.Accounts.Count > 0)
            {
                // The pager gets its own list built from a copy of the run's accounts.
                listPager = new ListPager<int>(new List<int>(DelinquencyRun.Accounts.ToArray()));
            }
            else
            {
                listPager = LoadListPager();
            }
            return listPager;
        }

        private ListPager<int> LoadListPager()
        {
            IDataReader reader = null;

            var parameters = new DBParameterCollection();
            var queryst = new StringBuilder();

            // Null account keys make GetQueryCriteria fall back to the criteria account or the
            // run's account list. The filter text and its parameters are added before the
            // milestone condition below.
            queryst.AppendLine("SELECT DISTINCT ACCOUNTDELINQUENCY.ACCOUNTKEY")
            .AppendLine("FROM BILLING.ACCOUNTDELINQUENCY ACCOUNTDELINQUENCY")
            .AppendLine("WHERE ACCOUNTDELINQUENCY.BILLTYPEKEY > 1 ")
            .AppendLine(GetQueryCriteria(null, parameters));

            // Internal runs that are not auto decrement and resolve pick up only delinquencies
            // whose next milestone date has been reached by the process start time. Every other
            // case takes all matching rows.
            if (DelinquencyRun.DelinquencyRunCriteria.RunType == DelinquencyRunType.Internal &&
                    ! DelinquencyRun.IsAutoDecAndResolve)
            {
                queryst.AppendLine(" AND ACCOUNTDELINQUENCY.NEXTMILESTONEDATE <= @NextMilestoneDate ");
                parameters.Add(new DBParameter("@NextMilestoneDate", DelinquencyRun.DelinquencyRunCriteria.ProcessStartTime, DbType.DateTime));
            }

            DataServices.ExecSQL(
                   AccessUser.GetProvider(),
                   queryst.ToString(),
                   parameters,
                   out reader).Assert();

            var accountList = new List<int>();
            // The reader is disposed once every key has been read, so the full key list sits in
            // memory before paging.
            using (reader)
            {
                while (reader.Read())
                {
                    accountList.Add(Convert.ToInt32(reader["AccountKey"]));
                }
            }

            return new ListPager<int>(accountList);
        }

        /// <summary>
        /// When the criteria already holds a loaded AccountDelinquency, the batch is built from the
        /// run alone, without the key list or the query.
        /// </summary>
        protected override IAccountBatch CreateAccountBatch(List<int> accountKeys)
        {
            var parameters = new DBParameterCollection();
            var initializationQuery = GetAccounts(accountKeys, parameters);

            if (!DelinquencyRun.DelinquencyRunCriteria.AccountDelinquency.IsLoaded)
            {
                return new AdvanceDelinquencyBatch(accountKeys, initializationQuery, parameters, DelinquencyRun);
            }
            return new AdvanceDelinquencyBatch(DelinquencyRun);
        }


        /// <summary>
        /// Returns one row per delinquency with two sums. DELINQUENTBALANCE adds transaction
        /// amounts from bills that are unpaid, not reversed and delinquent by the current date.
        /// ENTRYBALANCE counts only bills delinquent on or before the delinquency entry date. For
        /// example, transactions of 100 and 50 on bills delinquent before and after entry give 150
        /// and 100. Empty sums render as 0.
        /// </summary>
        private string GetAccounts(IEnumerable<int> accountKeys, DBParameterCollection parameters)
        {
            var sb = new StringBuilder();

            sb.AppendLine();
            sb.AppendLine("SELECT ACCOUNTKEY, ACCOUNTDELINQUENCYKEY, BILLTYPEKEY, "
                + " MILESTONEENTRYDATE, DELINQUENCYENTRYDATE, EXTENSION, MILESTONEKEY, HOLDFLAG, MILESTONEDUEDATE, "
                + " DELINQUENCYENTRYAMOUNT, DELINQUENCYLEVEL,");
            sb.AppendLine("\t " + Dialect.RenderNullExpression("SUM(TranAmt)", 0) + " AS DELINQUENTBALANCE,");
            sb.AppendLine("\t " + Dialect.RenderNullExpression("SUM(CASE WHEN DELINQUENTDATE<=DELINQUENCYENTRYDATE THEN TranAmt ELSE 0 END)", 0) + " AS ENTRYBALANCE");
            sb.AppendLine("FROM");
            sb.AppendLine("(");
            sb.AppendLine("\tSELECT");
            sb.AppendLine("\tACCOUNTDELINQUENCY.ACCOUNTKEY, ACCOUNTDELINQUENCYKEY, ACCOUNTDELINQUENCY.BILLTYPEKEY, ");
            sb.AppendLine("\tMILESTONEENTRYDATE, DELINQUENCYENTRYDATE, EXTENSION, MILESTONEKEY, ACCOUNTDELINQUENCY.HOLDFLAG, MILESTONEDUEDATE,");
            sb.AppendLine("\tDELINQUENCYENTRYAMOUNT, DELINQUENCYLEVEL,Bill.BillKey, BILL.DELINQUENTDATE, ACCTTRAN.TRANAMT ");
            sb.AppendLine("\tFROM");
            sb.AppendLine("\tBILLING.ACCOUNTDELINQUENCY ACCOUNTDELINQUENCY ");
            // The bill conditions sit in the ON clause, so a delinquency with no qualifying bill
            // still keeps its row instead of being filtered out.
            sb.AppendLine("\tLEFT JOIN BILLING.BILL BILL ON BILL.ACCOUNTKEY = ACCOUNTDELINQUENCY.ACCOUNTKEY "
                    + " AND " + Dialect.RenderUpperExpression("BILL.PAIDSTAT", "'N'")
                    + " AND " + Dialect.RenderUpperExpression("BILL.REVERSEFLAG", "'N'")
                    + " AND BILL.DELINQUENTDATE <= " + Dialect.RenderCurrentDateFunction());
            sb.AppendLine("\tLEFT JOIN BILLING.LINEITEM ON LINEITEM.BILLKEY=BILL.BILLKEY "
                    + " AND " + Dialect.RenderUpperExpression("LINEITEM.PENDTYPE", "'N'"));
            // A delinquency with no qualifying line item keeps its row, with a balance of 0.
            sb.AppendLine("\tLEFT JOIN BILLING.LINEITEMSETUP ON LINEITEM.LINEITEMSETUPKEY=LINEITEMSETUP.LINEITEMSETUPKEY "
            + " AND " + Dialect.RenderUpperExpression("LINEITEMSETUP.DELINQUENCYEXEMPTFLAG", "'N'"));
            // Transactions join only when the line item setup matched its non-exempt condition, so
            // exempt line items add nothing to either sum.
            sb.AppendLine("\tLEFT JOIN BILLING.ACCTTRAN ON ACCTTRAN.LINEITEMKEY=LINEITEM.LINEITEMKEY AND LINEITEMSETUP.LINEITEMSETUPKEY IS NOT NULL "
                + " LEFT JOIN BILLING.BILLTYPE EXEMPTBILLTYPE ON EXEMPTBILLTYPE.BILLTYPEKEY = BILL.BILLTYPEKEY "
                + " AND " + Dialect.RenderUpperExpression("EXEMPTBILLTYPE.DELINQUENCYEXEMPTFLAG", "'N'"));

            //****************
            // Where Clause
            //****************
            
            sb.AppendLine("WHERE ACCOUNTDELINQUENCY.BILLTYPEKEY > 1 ");            

            // The batch keys narrow the rows unless the criteria names a single account key above
            // 1, which takes precedence.
            sb.AppendLine(GetQueryCriteria(accountKeys, parameters));

            // Grouping by every delinquency column folds the per-transaction rows back into one
            // row per delinquency.
            sb.AppendLine(" ) RESULTS");
            sb.AppendLine("GROUP BY ");
            sb.AppendLine("    ACCOUNTKEY, ACCOUNTDELINQUENCYKEY, BILLTYPEKEY, " +
                " MILESTONEENTRYDATE, DELINQUENCYENTRYDATE, EXTENSION, MILESTONEKEY, " +
                "HOLDFLAG, MILESTONEDUEDATE, " +
                " DELINQUENCYENTRYAMOUNT, DELINQUENCYLEVEL");

            return sb.ToString();
        }

        /// <summary>
        /// Returns only clauses that start with AND, so the text can follow any WHERE. The account
        /// filter uses the first that applies: a criteria account key above 1, the given keys, or
        /// the run's Accounts. The bill type filter uses the run's BillTypes list, or else a single
        /// bill type key above 1. Each value is passed as a parameter rather than written into the
        /// SQL.
        /// </summary>
        private string GetQueryCriteria(IEnumerable<int> accountKeys, DBParameterCollection parameters)
        {
            var sb = new StringBuilder();
            if (DelinquencyRun.DelinquencyRunCriteria.Account.AccountKey > 1)
            {
                parameters.Add(new DBParameter("@AccountKey", DelinquencyRun.DelinquencyRunCriteria.Account.AccountKey, DbType.Int32));
                sb.Append(" AND ACCOUNTDELINQUENCY.ACCOUNTKEY=@AccountKey ");
            }
            else if (accountKeys != null)
            {
                var paramList = HelperMethods.CreateParameters(DelinquencyRun.CommitNumber, accountKeys, parameters);
                // The parameter names from the helper are joined into the IN list.
                sb.Append(" AND ACCOUNTDELINQUENCY.AccountKey IN (" + string.Join(",", paramList.Select(x => x).ToArray()) + ") ");
            }
            else if (DelinquencyRun.Accounts.Count > 0)
            {
                var paramList = HelperMethods.CreateParameters(DelinquencyRun.Accounts.Count, DelinquencyRun.Accounts, parameters);
                sb.Append(" AND ACCOUNTDELINQUENCY.AccountKey IN (" + string.Join(",", paramList.Select(x => x).ToArray()) + ") ");
            }

            if (DelinquencyRun.BillTypes.Count > 0)
            {
                var billtypes = HelperMethods.CreateParameters("@BillTypeKey", DelinquencyRun.BillTypes.Count, DelinquencyRun.BillTypes, parameters);
                sb.Append(" AND ACCOUNTDELINQUENCY.BILLTYPEKEY IN (" + string.Join(",", billtypes.Select(x => x).ToArray()) + ")");
            }
            else if (DelinquencyRun.BillType.BillTypeKey > 1)
            {
                parameters.Add(new DBParameter("@BillTypeKey", DelinquencyRun.BillType.BillTypeKey, DbType.Int32));
                sb.Append(" AND ACCOUNTDELINQUENCY.BILLTYPEKEY=@BillTypeKey ");
            }

            // For Internal, AutoCollection and AutoDecAndResolve runs, rows whose hold flag does
            // not equal 'N' are dropped unless the configuration allows auto decrement and
            // resolve. Other run types keep held rows.
            if (DelinquencyRun.DelinquencyRunCriteria.RunType == DelinquencyRunType.Internal || DelinquencyRun.DelinquencyRunCriteria.RunType == DelinquencyRunType.AutoCollection || DelinquencyRun.DelinquencyRunCriteria.RunType == DelinquencyRunType.AutoDecAndResolve)
            {
                if (!CanAutoDecrementAndResolveHolds)
                {
                    sb.Append(" AND " + Dialect.RenderUpperExpression("ACCOUNTDELINQUENCY.HOLDFLAG", 
                        ComparisonOperator.Equal, "'N'") + " ");
                }
            }
            return sb.ToString();
        }
        #endregion
    }
}
