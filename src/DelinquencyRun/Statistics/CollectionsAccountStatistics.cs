/*
 * Writes collections-run counts to the stored collections run identified by the key captured at
 * construction. Each call reloads the run under the given user, adds this batch's exceptions,
 * collections and liens to the stored totals, stamps the completion time and saves it.
 */
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.Statistics
{
	public class CollectionsAccountStatistics : BaseAccountStatistics
	{
		private readonly int _runKey;

		public CollectionsAccountStatistics(ICollectionsRun collectionsRun)
			: base(collectionsRun)
		{
			_runKey = collectionsRun.CollectionsRunKey;
		}

		protected override Result Update(DelinquencyStatisticsContext context)
		{
			Result result = Result.Success;
			ICollectionsRun collectionsRun = ServerApplication.NewComponent<ICollectionsRun>(context.User);
			collectionsRun.CollectionsRunKey = _runKey;
			result = ((IComponent)collectionsRun).LoadByKey();
			if (result.IsSuccess)
			{
				// Overwritten on every update, so the stored completion time is that of the latest
				// batch.
				collectionsRun.CompletedDateTime = DateTime.Now;
				collectionsRun.NumberOfExceptions += context.NumberExceptions;
				collectionsRun.CollectionsAccountsProcessed += context.NumberCollections;
				collectionsRun.LienAccountsProcessed += context.NumberLiens;
				result += ((IComponent)collectionsRun).Update();
			}
			return result;
		}

		protected override Result UpdateTotal(IAccessUser accessUser)
		{
			Result result = Result.Success;
			ICollectionsRun collectionsRun = ServerApplication.NewComponent<ICollectionsRun>(accessUser);
			collectionsRun.CollectionsRunKey = _runKey;
			result = ((IComponent)collectionsRun).LoadByKey();
			if (result.IsSuccess)
			{
				// Adds the value the base class assigned to TotalAccounts just before this call.
				collectionsRun.AccountsProcessed += TotalAccounts;
				result += ((IComponent)collectionsRun).Update();
			}
			return result;
		}
	}
}
