/*
 * Enums and error codes shared by the direct debit run: thread status, which bills to take,
 * operation mode and operation, exception kinds, custom error codes and run phases.
 */
namespace Welririx.Billing.BatchProcesses.DirectDebit
	{
		/// <summary>
		/// The nonzero values are distinct bits, so they can be combined or tested with masks;
		/// UnStarted is zero and matches no mask.
		/// </summary>
		public enum DDRThreadStatus
		{
			UnStarted = 0,
			Running = 1,
			Paused = 2,
			Stopped = 4,
			StopRequested = 8
		}

		/// <summary>
		/// All is 3, the bitwise union of Billed (1) and UnBilled (2).
		/// </summary>
		public enum TypeofBill
		{
			None = 0,
			Billed = 1,
			UnBilled = 2,
			All = 3
		}

		public enum DDROperationMode
		{
			None,
			Start,
			Wip,
			Over
		}


		public enum DDROperation
		{
			None = 0,
			PreNoteBankAccounts,
			DirectDebitBills,
			Output,
			OutputPreNoteBankAccounts,
			OutputDirectDebitBills
		}

		public enum DDRExceptionType
		{
			None = 0,
			OverMaximumAmount = 1,
			BelowMinimumAmount = 2,
			System = 3,
			User = 4
		}

		public struct DirectDebitRunCustomErrors
		{
			public const long NULLComponent = 0;
			public const long SYSTEMException = 1;
			public const long ACCOUNTCRITICALException = 2;
			public const long MANAGERException = 3;
			public const long MEMORYThreadException = 4;
			public const long DBThreadException = 5;
			public const long STATThreadException = 6;
			public const long OUTPUTThreadException = 7;
			public const long COMMITBATCHException = 8;
		}

        /// <summary>
        /// Flag values, so one run can record several phases, for example Run | Output = 9.
        /// The loads name a fresh run Create and a re-run SelectBill.
        /// </summary>
        public enum DirectDebitRunPhases
        {
            None = 0,
            Run = 1,
            /// <summary>
            /// Because Create equals Run and SelectBill equals ReRun, ToString on such a value may
            /// print either name of the pair.
            /// </summary>
            Create = 1,
            ReRun = 2,
            SelectBill = 2,
            ReCalculate = 4,
            Output = 8
        }
	}
