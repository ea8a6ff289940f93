namespace Welririx.Billing.BatchProcesses.DelinquencyRun.Statistics
{
	/// <summary>
	/// Defines the statistics requirements of the delinquency account statistics
	/// </summary>
	/// <remarks>This definition only updates overall totals, leaving the payment statistics which are individually managed by the account payment</remarks>
	public interface IAccountStatistics
	{
		void UpdateStatistics(DelinquencyStatisticsContext context);

        /// <summary>
        /// The access user is passed along with the amount to add to the total account count.
        /// </summary>
        void IncrementTotalAccounts(Core.AccessControl.IAccessUser accessUser, int value);
	}
}
