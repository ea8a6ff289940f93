namespace Welririx.Billing.BatchProcesses.DelinquencyRun.Common
{
	/// <summary>
	/// State of an account's delinquency level.
	/// </summary>
	public enum DelinquencyState
	{
		Resolved,
		Decremented,
		Advanced,
		None
	}

	/// <summary>
	/// Balances used to decide the account's DelinquencyState.
	/// </summary>
	public interface IAccountDelinquencyBalance
	{
		decimal DelinquentBalance { get; set; }
		decimal EntryAmount { get; set; }
		decimal EntryBalance { get; }
		decimal ComparisonBalance { get; }
	}
}
