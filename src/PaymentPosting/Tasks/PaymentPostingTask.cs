using System;
using System.Collections.Generic;

using System.Linq;
using System.Linq.Expressions;

using Welririx.Core;
using Welririx.Core.Business;

using Welririx.Core.BatchManager.Generation.Context;


using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.BatchProcessing;


using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.BatchProcesses.PaymentPosting.Tasks
{
    /// <summary>
    /// Posts each PaymentBatch in Batches, and logs every batch that fails without stopping at it.
    /// </summary>
    public class PaymentPostingTask : WelririxContextTask
    {
        private List<PaymentBatch> _batches;

        /// <summary>
        /// Initializes a new instance of the <see cref="PaymentPostingTask"/> class.
        /// </summary>
        public PaymentPostingTask()
            : base()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="PaymentPostingTask"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="batches">The batches.</param>
        public PaymentPostingTask(PaymentPostingContext context, List<PaymentBatch> batches)
            : base(context)
        {
            _batches = batches;
        }

        /// <summary>
        /// Gets or sets the batches.
        /// </summary>
        /// <value>The batches.</value>
        public List<PaymentBatch> Batches
        {
            get
            {
                return _batches;
            }
            internal set
            {
                _batches = value;
            }
        }
        /// <summary>
        /// Gets the context.
        /// </summary>
        /// <value>The context.</value>
        public PaymentPostingContext Context
        {
            get
            {
                return (PaymentPostingContext)base.Context;
            }
        }
        /// <summary>
        /// Called when the task is done, Allow inheriting object to override how events
        /// get handled when the task has completed the work.
        /// </summary>
        /// <param name="source">The Object invoking the event.</param>
        /// <param name="e">The BatchTaskEventArgs.</param>
        public override void OnAfterInvoke(object source, BatchTaskEventArgs e)
        {
            if (Successors != null)
            {
                // Cast throws if any successor is not a PaymentPostingTask.
                IEnumerable<PaymentPostingTask> successors = Successors.Cast<PaymentPostingTask>();

                foreach (PaymentPostingTask successor in successors)
                {
                    // Successors share the same list instance; it is not copied.
                    successor.Batches = this.Batches;
                }
            }

            base.OnAfterInvoke(source, e);
        }


        /// <summary>
        /// Execute the actual task logic.
        /// </summary>
        /// <remarks>
        /// APPLICATION CODER
        /// Perform the Payment posting for the batches in collection.
        /// </remarks>
        public override void Invoke()
        {
            Result result = Result.Success;
            bool anyFailure = false;
            // A task that is already halting leaves LastInvocationResult as Success without
            // posting anything.
            if (!IsHalting)
            {
                //Call Post using the Payment class in the business realm.
                int batchKey = NullDefault.IntDefault;
                try
                {
                    // A null Batches throws here, and the catch below turns that into an error
                    // result.
                    foreach (var batch in Batches)
                    {
                        if (IsHalting)
                            break;

                        Result tempResult = Result.Success;

                        batchKey = batch.Batch.BatchKey;
                        ProcessLog.Publish("PaymentPostingTask.Invoke()", " Posting payments, in PaymentBatch number: " + batchKey.ToString() +
                            " in a task batch size of: " + batch.Payments.Count.ToString());
                        // Every batch gets the same run key, which ties its postings and any
                        // failure log to this run.
                        tempResult += batch.Batch.Post(NullDefault.DateTimeDefault, Context.PaymentPostingKey);

                        if (!tempResult.IsSuccess)
                        {
                            // Publish failure result
                            tempResult += ProcessLog.Save(Context.PaymentPostingKey,
                                                            tempResult,
                                                            "PaymentPostingTask:Invoke",
                                                            batch.Batch.BatchKey,
                                                            Context.User,
                                                            UserExceptionProcessType.PostPayment,
                                                            batch.Batch.ScheduleId.ScheduleKey);
                            ProcessLog.Publish("PaymentPostingTask.Invoke()", 
                                " Posting payments, in PaymentBatch number: " + batch.Batch.BatchKey.ToString() + 
                                "encountered exception: " + tempResult.Description );
                            anyFailure = true;
                        }
                        else if (tempResult.Severity == ResultSeverity.Warning)
                        {
                            // A warning is counted as a failure without being logged, which
                            // downgrades the task result to a warning.
                            anyFailure = true;
                        }
                    }

                }
                catch (Exception exception)
                {
                    // An exception stops the remaining batches. Batches posted before it stay
                    // posted.
                    result += new Result(this, 3371999, ResultSeverity.Error, exception);
                }
                // An exception takes precedence, so a task that hit an error never reports the
                // warning instead.
                if (result.IsSuccess && anyFailure)
                {
                    result = new Result(0, ResultSeverity.Warning, "At least one account has encountered an error during processing");
                }
            }
            LastInvocationResult = result;
        }
    }
}
