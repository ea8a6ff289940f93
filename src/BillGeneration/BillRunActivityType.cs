namespace Welririx.Billing.BatchProcesses.BillGeneration
{
	/// <summary>
	/// Activities of a bill run, stored by value in BILLING.BILLRUNACTIVITY.ACTIVITYTYPE. The tasks
	/// open rating as RATING and posting as PostingToLedger, and the generator closes them as
	/// Generation and Posting: each pair is one activity.
	/// </summary>
	public enum BillRunActivityType
	{
		Generation = 1,
		RATING = Generation,
		GenerationWithPosting = 2,
		Posting = 3,
		PostingToLedger = Posting,
		Complete = 4,
		FINAL_BILL = 5,
		ReCalculate = 6,
		OutputBill = 7
	}
}
