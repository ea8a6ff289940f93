using System.Data;
using Welririx.Core.AccessControl;
using Welririx.Billing.BatchProcesses.BillGeneration.Common;
using System.Collections.Generic;
using Welririx.Core;

namespace Welririx.Billing.BatchProcesses.BillGeneration.AccountManagement
{
	/// <summary>
	/// Defines methods/properties required by an account manager
	/// </summary>
	public interface IAccountManager
	{
		/// <summary>
		/// Determines if more accounts exist in the repository
		/// </summary>
		bool HasMoreAccounts { get; }

		/// <summary>
		/// Gets a list of accounts grouped by service location
		/// </summary>
        AccountList GetNextBatch(IBillRun billRun);

		/// <summary>
		/// Gets the count of accounts that are candidates for billing
		/// </summary>
        int GetTotalAccountsConsidered(IBillRun billRun);
        /// <summary>
        /// The lastRecordStart argument lets a caller page through large result sets, resuming
        /// after the last record read.
        /// </summary>
        DataSet LoadQualifyingAccountsForInitialization(IBillRun billRun, int lastRecordStart);

        DataSet GetAccountBillsList(IBillRun billRun, int lastRecordStart);

        DataSet GetAccountActivities(IBillRun clonedBillRun, int lastRecordStart);

        /// <summary>
        /// Returns its outcome as a Result and the plans through the out parameter, so callers must
        /// check the Result before using the DataSet.
        /// </summary>
        Result GetBudgetBillingPlanDetails(IBillRun billRun, IEnumerable<Account> bbEnabledAccounts, out DataSet budgetBillingPlans);
        /// <summary>
        /// The asset type selects which kind of unbilled meter readings is queried.
        /// </summary>
        DataSet GetUnbilledMeterReadingQuery(ServiceDefinitionAssetType assetType, IBillRun billRun, int lastRecordStart);
        DataSet GetStormWaterUnbilledReadingQuery(IBillRun billRun, int lastRecordStart);
    }
}
