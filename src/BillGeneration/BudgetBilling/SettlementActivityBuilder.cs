using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Data;
using Welririx.Core.Extensions;

namespace Welririx.Billing.BatchProcesses.BillGeneration.BudgetBilling
{
    /// <summary>
    /// Constructs and resolves a <see cref="DataSet"/>
    /// that comprises settlement activity information
    /// </summary>
    public sealed class SettlementActivityBuilder
    {
        /// <summary>
        /// The list is held by reference, so the eligible-account filter below is evaluated again
        /// on each read and follows later changes to the list.
        /// </summary>
        private readonly AccountList _accounts;
        /// <summary>
        /// Gets the eligible budget billing accounts.
        /// </summary>
        /// <value>
        /// The eligible budget billing accounts.
        /// </value>
        public IEnumerable<Account> EligibleBudgetBillingAccounts
        {
            get
            {
                // The query is lazy and rebuilt on every access; it is enumerated several times in
                // one call, once for the count and again for the key list.
                return _accounts.EligibleAccounts.Where(account => account.IsOnBudgetBilling);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SettlementActivityBuilder" /> class.
        /// </summary>
        /// <param name="accounts">The accounts.</param>
        public SettlementActivityBuilder(AccountList accounts)
        {
            _accounts = accounts;
        }

        /// <summary>
        /// Adds the settlement activity information.
        /// </summary>
        /// <param name="clonedBillRun">The cloned bill run.</param>
        /// <param name="accountActivities">The account activities.</param>
        /// <returns></returns>
        public Result AddSettlementActivityInformation(IBillRun clonedBillRun, DataSet accountActivities)
        {
            //assume
            Result result = Result.Success;

            // With no eligible budget billing account the database is never queried and
            // accountActivities is left unchanged, schema included.
            if (EligibleBudgetBillingAccounts != null && EligibleBudgetBillingAccounts.Count() > 0)
            {
                //fetch
                DataSet settlementInfo = null;
                // The out value is used only after a successful fetch; on failure the failed
                // result is returned and no rows are added.
                result += FetchSettlementInformation(clonedBillRun, out settlementInfo);

                //and build
                if (result.IsSuccess) AddSettlementInformation(accountActivities, settlementInfo);
            }
            return result;
        }

        /// <summary>
        /// Adds the settlement information a bill run's account activity information.
        /// </summary>
        /// <param name="accountActivities">The account activities.</param>
        /// <param name="settlementInfo">The settlement information.</param>
        private void AddSettlementInformation(DataSet accountActivities, DataSet settlementInfo)
        {
            // The settlement columns are added only when the fetch returned rows, so callers
            // cannot rely on them existing after an empty fetch.
            if (settlementInfo.HasRows())
            {
                //construct schema
                ConstructRequiredSchema(accountActivities);

                // Only the first table of the fetched set is copied.
                DataTable accountActivitiesTable = settlementInfo.Tables[0];
                foreach (DataRow settlementRow in accountActivitiesTable.Rows)
                {
                    DataRow newAccountActivity = accountActivities.Tables[0].NewRow();
                    // Values are copied column by column by name, so every column the settlement
                    // query returns must already exist in the activity table, either originally or
                    // from ConstructRequiredSchema; an unknown name makes the row assignment
                    // throw.
                    foreach (DataColumn col in accountActivitiesTable.Columns)
                    {
                        newAccountActivity[col.ColumnName] = settlementRow[col.ColumnName];
                    }
                    accountActivities.Tables[0].Rows.Add(newAccountActivity);
                }
            }
        }

        /// <summary>
        /// Constructs the required schema for the inclusion of budget billing settlement information
        /// </summary>
        /// <param name="accountActivities">The account activities.</param>
        private void ConstructRequiredSchema(DataSet accountActivities)
        {
            DataTable table = accountActivities.Tables[0];
            // Columns.Add throws if a column of that name already exists, so this may run only
            // once per activity set; a second call on the same table would fail.
            table.Columns.Add("BudgetBillingPlanKey", typeof (int));
            table.Columns.Add("SettlementLineItemKey", typeof (long));
            table.Columns.Add("SettlementScheduleKey", typeof (int));
            table.Columns.Add("SettlementLineItemSetupKey", typeof (int));
            table.Columns.Add("SettlementAmount", typeof (decimal));
        }

        /// <summary>
        /// Fetches the settlement information.
        /// </summary>
        /// <param name="clonedBillRun">The cloned bill run.</param>
        /// <param name="settlementInfo">The settlement information.</param>
        /// <returns></returns>
        private Result FetchSettlementInformation(IBillRun clonedBillRun, out DataSet settlementInfo)
        {
            //assume
            Result result = Result.Success;

            //resolve
            DBParameterCollection parameters = new DBParameterCollection
            {
                new DBParameter("@BillTypeKey", clonedBillRun.BillType.BillTypeKey, DbType.Int32),
                new DBParameter("@BillRunKey", clonedBillRun.BillRunKey, DbType.Int32),
                new DBParameter("@BillingPeriodTo", clonedBillRun.BillingPeriodToDate, DbType.DateTime),
                new DBParameter("@FromDate", clonedBillRun.BillingPeriodFromDate, DbType.DateTime),
                new DBParameter("@ToDate", clonedBillRun.BillingPeriodToDate, DbType.DateTime)
            };

            // The query text comes from the user's default provider while the command runs on the
            // provider from GetProvider().
            BillingQueryService service = QueryService.ResolveFor<BillingQueryService>(clonedBillRun.UserInfo.UsersDefaultProvider);
            // The eligible account keys are placed into the query text as a comma list rather than
            // passed as a parameter; for keys 101, 205 and 310 the text gets "101,205,310".
            result += DataServices.ExecSQL(clonedBillRun.UserInfo.GetProvider(), service.SettlementActivitiesQuery(ConstructAccountKeys()), parameters, out settlementInfo);

            //result
            return result;
        }

        /// <summary>
        /// Constructs the account keys
        /// </summary>
        /// <returns></returns>
        private string ConstructAccountKeys()
        {
            // Keys appear in the order of the eligible account list; duplicates are kept as they
            // are.
            return string.Join(",", EligibleBudgetBillingAccounts.Select(account => account.AccountKey));
        }
    }
}
