/*
 * Pairs a payment batch with its payment collection as one unit exposed only through getters. The
 * constructor throws ArgumentNullException for either null argument, so both properties always
 * hold values.
 */
using System;


namespace Welririx.Billing.BatchProcesses.PaymentPosting {
	public class PaymentBatch {
		private IPaymentBatch _batch ;
		private IPaymentCollection _payments;

		public PaymentBatch(IPaymentBatch batch, IPaymentCollection payments) {

			if (batch == null) {
				throw new ArgumentNullException("batch");
			}

			if (payments == null) {
				throw new ArgumentNullException("payments");
			}

			_batch = batch;
			_payments = payments;
		}
		public IPaymentBatch Batch {
			get { return _batch; }
		}
		public IPaymentCollection Payments {
			get { return _payments; }
		}
	}
}
