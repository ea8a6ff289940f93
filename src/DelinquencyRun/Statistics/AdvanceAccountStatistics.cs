/*
 * Writes advancement-run counts to the stored delinquency run identified by the key captured at
 * construction. Each call loads a fresh copy of the run under the given user, adds the batch's
 * numbers to the stored totals and saves it, so repeated calls accumulate.
 */
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.Statistics
{
	public class AdvanceAccountStatistics : BaseAccountStatistics
	{
		private readonly int _runKey;

		public AdvanceAccountStatistics(IDelinquencyRun delinquencyRun)
			: base(delinquencyRun)
		{
			_runKey = delinquencyRun.DelinquencyRunKey;
		}

		protected override Result Update(DelinquencyStatisticsContext context)
		{
			Result result = Result.Success;
			IDelinquencyRun delinquencyRun = ServerApplication.NewComponent<IDelinquencyRun>(context.User);
			delinquencyRun.DelinquencyRunKey = _runKey;
			result = ((IComponent)delinquencyRun).LoadByKey();
			if (result.IsSuccess)
			{
				delinquencyRun.NumberOfExceptions += context.NumberExceptions;
				delinquencyRun.NumberOfAdvancedAccounts += context.NumberDelinquencies;
				// Start is taken from the run's initiation time; end is reset to now on every
				// update, so it reflects the latest batch.
				delinquencyRun.StartAdvancementRun = delinquencyRun.InitiatedDateTime;
				delinquencyRun.EndAdvancementRun = DateTime.Now;
				result += ((IComponent)delinquencyRun).Update();
			}
			return result;
		}

		protected override Result UpdateTotal(IAccessUser accessUser)
		{
			Result result = Result.Success;
			IDelinquencyRun delinquencyRun = ServerApplication.NewComponent<IDelinquencyRun>(accessUser);
			delinquencyRun.DelinquencyRunKey = _runKey;
			result = ((IComponent)delinquencyRun).LoadByKey();
			if (result.IsSuccess)
			{
				// Adds the value the base class assigned to TotalAccounts just before calling
				// this.
				delinquencyRun.TotalNumberOfAccounts += TotalAccounts;
				result += ((IComponent)delinquencyRun).Update();
			}
			return result;
		}
	}
}
