/*
 * Wraps one DDRPreNoteBankAccount for batch use. The constructor throws ArgumentNullException on
 * null, so PrenoteBankAccount never returns null, and the wrapped account cannot be replaced
 * afterwards.
 */
using System;

namespace Welririx.Billing.BatchProcesses.DirectDebit
{
	/// <summary>
	/// Summary description for PrenoteAccount.
	/// </summary>
	public class PrenoteAccount
	{
		private DDRPreNoteBankAccount _prenoteAccount;

		public PrenoteAccount(DDRPreNoteBankAccount prenoteAccount)
		{
			if (prenoteAccount == null)
			{
				throw new ArgumentNullException("PrenoteAccount");
			}

			_prenoteAccount = prenoteAccount;
		}

		public DDRPreNoteBankAccount PrenoteBankAccount
		{
			get {return(_prenoteAccount);}
		}
	}
}
