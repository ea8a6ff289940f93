/*
 * Wraps one DDRExtractDate for batch use. The constructor throws ArgumentNullException on null, so
 * ExtractDateBasedBatch never returns null, and the wrapped value cannot be replaced afterwards.
 */
using System;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
	/// <summary>
	/// Summary description for ExtractDateBatch.
	/// </summary>
	public class ExtractDateBatch
	{
		private DDRExtractDate _extractDateBatch;

		public ExtractDateBatch(DDRExtractDate ddrExtractDate)
		{
			if (ddrExtractDate == null)
			{
				throw new ArgumentNullException("ExtractDate");
			}

			_extractDateBatch = ddrExtractDate;
		}

		public DDRExtractDate ExtractDateBasedBatch
		{
			get {return(_extractDateBatch);}
		}
	}
}
