/*
 * Records why one account failed in a penalty run, as either an error Result or a user exception.
 * The exception form stores Result.Success, so callers must check UserException, not Result, to
 * see that failure.
 */
using Welririx.Core;
using Welririx.Core.BatchProcessing;
using Welririx.Billing.BatchProcesses.PenaltyRun.Common;
using Welririx.Billing.BatchProcesses.PenaltyRun.Statistics;

namespace Welririx.Billing.BatchProcesses.PenaltyRun
{
    public class PenaltyFailure
    {
        public IUserException UserException { get; protected set; }
        public Result Result { get; protected set; }
        public Account Account { get; protected set; }

        public PenaltyFailure(Common.Account account, Result result)
        {
            Account = account;
            Result = result;
        }

        public PenaltyFailure(Common.Account account, IUserException userException)
        {
            Account = account;
            Result = Result.Success;
            UserException = userException;
        }
    }
}
