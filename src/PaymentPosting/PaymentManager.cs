using System;
using System.Collections.Generic;
using System.Linq;
using Welririx.Core;
using Welririx.Core.BatchManager.Generation.Context;
using Welririx.Core.AccessControl;

using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.PaymentPosting
{
    /// <summary>
    /// Handles Payment Posting property management
    /// </summary>
    public static class PaymentManager
    {
        /// <summary>
        /// Start position, 1-based, of the next page of payments inside the batch at the head of
        /// the queue. It goes back to 1 whenever that batch is removed.
        /// </summary>
        private static int _lastRecordStart = 1;
        private static volatile int _batchSize;

        // Synchronous methods lock
        private static object _sync = new object();
        /// <summary>
        /// Set to false only when the queue of batches is empty. Reset brings it back to true.
        /// </summary>
        private static bool _hasMorePayments = true;

        private static IPaymentBatchCollection _payBatchesToPost = null;

        /// <summary>
        /// Gets or sets the batch size.
        /// </summary>
        /// <value>The batch size.</value>
        public static int TaskBatchSize
        {
            get
            {
                return _batchSize;
            }
            set
            {
                _batchSize = value;
            }
        }
        /// <summary>
        /// Gets or sets a value indicating whether [has more payments].
        /// </summary>
        /// <value><c>true</c> if [has more payments]; otherwise, <c>false</c>.</value>
        public static bool HasMorePayments
        {
            get
            {
                lock (_sync)
                {
                    return _hasMorePayments;
                }
            }
            set
            {
                lock (_sync)
                {
                    _hasMorePayments = value;
                }
            }
        }
        /// <summary>
        /// Gets the current batch start index.
        /// </summary>
        /// <value>The current batch start index.</value>
        public static int CurrentBatchStartIndex
        {
            get
            {
                lock (_sync)
                {
                    // _lastRecordStart has already been moved past the page just loaded, so
                    // subtracting the batch size gives that page's start. For example, with a size
                    // of 50 after loading records 1 to 50, 51 - 50 = 1. A negative value becomes
                    // 1.
                    int startIndex = _lastRecordStart - TaskBatchSize;
                    return (startIndex < 0) ? 1 : startIndex;
                }
            }
        }
        /// <summary>
        /// Gets or sets the payment batches.
        /// </summary>
        /// <value>The payment batches.</value>
        public static IPaymentBatchCollection PaymentBatches
        {
            get
            {
                lock (_sync)
                {
                    return _payBatchesToPost;
                }
            }
            set
            {
                lock (_sync)
                {
                    _payBatchesToPost = value;
                }
            }
        }
        /// <summary>
        /// Gets the next payment batch.
        /// </summary>
        /// <returns></returns>
        public static List<PaymentBatch> GetNextPaymentBatch(IAccessUser user)
        {
            try
            {
                // Stays null when no more payments remain, so callers must handle a null return as
                // well as an empty list.
                List<PaymentBatch> _paymentBatch = null;
                // Lock resource
                lock (_sync)
                {
                    // Throws while the lock is held. The lock statement releases it as the
                    // exception leaves.
                    if (_payBatchesToPost== null)
                        throw new InvalidOperationException("You must set the PaymentBatches to the batches to process in the PaymentManager");
                    if (_hasMorePayments)
                    {
                        _paymentBatch = LoadPayments(user);
                    }
                    else
                    {
                        ProcessLog.Publish("PaymentManager.GetNextPaymentBatch", "Not retrieving more batch no more batch are available");
                    }
                }
                return _paymentBatch;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Resets the batch.
        /// </summary>
        /// <remarks>
        /// Need to add this method because this class is stateful.
        /// </remarks>
        public static void Reset()
        {
            lock (_sync)
            {
                _lastRecordStart = 1;
                _hasMorePayments = true;
            }
        }
        /// <summary>
        /// Must be called with _sync held, because it changes the shared queue and the paging
        /// position. It gathers batches until about TaskBatchSize payments are loaded. One call can
        /// span several payment batches, and a large batch spans several calls.
        /// </summary>
        private static List<PaymentBatch> LoadPayments(IAccessUser user)
        {
            int _recordCount = 0;
            List<PaymentBatch> paymentBatchList = new List<PaymentBatch>();
            // A TaskBatchSize of zero or less never enters the loop. The result is then an empty
            // list, and HasMorePayments stays true while batches remain.
            while (_payBatchesToPost.Count > 0
                    && _recordCount < TaskBatchSize)
            {
                // Always works on the head of the queue. The head is removed only after all of its
                // payments have been paged.
                IPaymentBatch paymentBatch = _payBatchesToPost[0] as IPaymentBatch;

                IPaymentBatch _loadedPaymentBatch = ServerApplication.NewComponent("Welririx.Billing.PaymentBatch", user) as IPaymentBatch;
                Result _result = Result.Success;
                // Because payment batch inside each component is not link up(it's goes in 1->M->1 anticipation)
                _loadedPaymentBatch.BatchKey = paymentBatch.BatchKey;
                _result += _loadedPaymentBatch.LoadByKey();

                //Load the next set of payments
                IPaymentCollection payments = _loadedPaymentBatch.Payments;
                if (_result.IsSuccess && ! _result.IsNoDataFound)
                {
                    ProcessLog.Publish("PaymentManager.LoadPayments()", " Getting next set of payments for PaymentBatch number: " + _loadedPaymentBatch.BatchKey.ToString());
                    //Since we are getting our records from the method bellow the logic is flipped.  
                    payments.StartRecord = _lastRecordStart;  
                    payments.MaxRecords = TaskBatchSize;
                    payments.AutoPage = false;
                    // Add MaxRecords and index
                    int batchCount = payments.LoadPage(_lastRecordStart, TaskBatchSize);
                    // A batch whose total is zero is still added, so that it gets posted even
                    // though it has no payments.
                    if (batchCount > 0 || payments.GetTotalCount() == 0)
                    {
                        paymentBatchList.Add(new PaymentBatch(_loadedPaymentBatch, payments));
                        _recordCount += batchCount;
                    }
                    
                    // A full page means more records may remain, so the same batch stays at the
                    // head and the start moves forward. For example, a batch of 120 with a size of
                    // 50 loads pages at 1, 51 and 101. The short page of 20 then removes the
                    // batch.
                    if (batchCount >= TaskBatchSize )
                    {
                        // Did not load everything in current payment
                        _lastRecordStart += TaskBatchSize;
                    }
                    else
                    {
                        // Done with this payment batch set the last record
                        _payBatchesToPost.Remove(paymentBatch);
                        // The next batch in the queue must start paging from its first record.
                        _lastRecordStart = 1;
                    }
                }
                else
                {
                    // Payment batch could not be loaded, skip it
                    _payBatchesToPost.Remove(paymentBatch);
                    // A batch that fails to load, or has no data, is dropped so the loop cannot
                    // keep retrying it forever.
                    _lastRecordStart = 1;
                }
            }
            // Checked after the loop, so the call that removes the last batch still returns its
            // payments. Only the call after that returns null.
            if (_payBatchesToPost.Count == 0)
            {
                _hasMorePayments = false;
            }

            return paymentBatchList;
        }
    }
}
