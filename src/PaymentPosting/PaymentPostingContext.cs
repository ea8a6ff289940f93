using System;
using Welririx.Core.BatchManager.Generation.Context;
using Welririx.Core.AccessControl;

using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.PaymentPosting
{
    /// <summary>
    /// PaymentPosting Context
    /// </summary>
    public class PaymentPostingContext : DefaultGenerationContext<PaymentPostingContext>
    {
        /// <summary>
        /// Held by reference and never copied. PaymentManager removes entries from whatever
        /// collection it is handed.
        /// </summary>
        private readonly IPaymentBatchCollection _payBatches;
        private readonly Int32 _paymentPostingKey;

        /// <summary>
        /// Gets the payment batches.
        /// </summary>
        /// <value>The payment batches.</value>
        public IPaymentBatchCollection PaymentBatches
        {
            get
            {
                return _payBatches;
            }
        }

        /// <summary>
        /// Gets the payment posting key.
        /// </summary>
        /// <value>The payment posting key.</value>
        public Int32 PaymentPostingKey
        {
            get
            {
                return _paymentPostingKey;
            }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="PaymentPostingContext"/> class.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="payBatches">The payment batches.</param>
        /// <param name="runKey">The run key.</param>
        public PaymentPostingContext(IAccessUser user,
                                   IPaymentBatchCollection payBatches,
                                    int runKey)
            : base(user)
        {
            _payBatches = payBatches;
            _paymentPostingKey = runKey;
        }

        /// <summary>
        /// Leaves PaymentBatches null and PaymentPostingKey 0.
        /// </summary>
        public PaymentPostingContext() : base() { }
    }
}
