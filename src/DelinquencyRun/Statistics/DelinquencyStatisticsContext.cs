/*
 * Counts, for one batch and user, how many delinquency records changed state and how many
 * exceptions occurred; the statistics writers add these counts to the stored run.
 */
using Welririx.Billing.BatchProcesses.DelinquencyRun.Common;
using Welririx.Core.AccessControl;
using Welririx.Resources;

namespace Welririx.Billing.BatchProcesses.DelinquencyRun.Statistics
{
	public class DelinquencyStatisticsContext
	{
		public int NumberCollections { get; private set; }

		public int NumberLiens { get; private set; }

		public int NumberDelinquencies { get; private set; }

		public int NumberExceptions { get; private set; }

		public IAccessUser User { get; private set; }

		public int TotalProcessed
		{
			// Exceptions are not included in this sum.
			get { return NumberLiens + NumberCollections + NumberDelinquencies; }
		}

		public DelinquencyStatisticsContext(IAccessUser user)
		{
			NumberCollections = 0;
			NumberLiens = 0;
			NumberDelinquencies = 0;
			NumberExceptions = 0;
			User = user;
		}

		/// <summary>
		/// Records with State None are skipped. Liens are tested before collections, so a record
		/// flagged as both counts as a lien. The first plain delinquency is counted and ends the
		/// loop, so later records are ignored; for records [collections, plain, lien], the lien is
		/// not counted.
		/// </summary>
		public void Increment(Account accountProcessed)
		{
			foreach (AccountDelinquency delinquency in accountProcessed.AccountDelinquencys)
			{
				if (delinquency.State != DelinquencyMSEntryReason.None)
				{
					if (delinquency.IsLiens)
					{
						NumberLiens++;
					}
					else if (delinquency.IsCollections)
					{
						NumberCollections++;
					}
					else
					{
						NumberDelinquencies++;
						break;
					}
				}
			}
		}

		public void IncrementExceptionCount()
		{
			NumberExceptions++;
		}
	}
}
