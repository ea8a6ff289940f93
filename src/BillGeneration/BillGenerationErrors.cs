/*
 * Numeric error codes for bill generation. ReconcileTask casts SystemException to int and uses it
 * as the key when it saves a process log entry.
 */
namespace Welririx.Billing.BatchProcesses.BillGeneration
{
	public struct BillGenerationErrors
	{
		public const long NullComponent = 0;
		public const long SystemException = 1;
		public const long AccountCriticalException = 2;
		public const long NoUnbilledMeterReadingException = 3;
		public const long AccountServiceCriticalException = 4;
		public const long NoDirectDebitSetupException = 5;
	}
}
