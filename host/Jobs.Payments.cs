using System.IO;
using Welririx.Billing;
using Welririx.Billing.BatchProcesses.PaymentPosting;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Host
{
    public static partial class Jobs
    {
        /// <summary>
        /// Posts the payment batches open for posting under run key <paramref name="key"/>, a task
        /// per commit number of payments (the server's batch update limit).
        /// </summary>
        public static Result Payments(IAccessUser user, int key, short workers, TextWriter output)
        {
            var batches = ServerApplication.NewComponent<IPaymentBatchCollection>(user);
            batches.Load().Assert();
            int open = batches.Count;

            var generator = new PaymentGenerator(batches, workers, ServerApplication.SysConfig.MaxBatchUpdateLimit, key);
            generator.Generate();

            var left = ServerApplication.NewComponent<IPaymentBatchCollection>(user);
            left.Load().Assert();
            output.WriteLine("Payment posting run {0}: {1} of {2} batches posted, {3} still open",
                key, open - left.Count, open, left.Count);
            return generator.LastInvocationResult;
        }
    }
}
