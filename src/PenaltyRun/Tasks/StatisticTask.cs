/*
 * Records the progress of a penalty run. Invoke first reloads the cloned penalty, then copies
 * counts, the total amount, start and stop times and a per-minute rate from Context.Statistics
 * onto it. The penalty is then saved inside one named transaction, which is committed on success
 * and rolled back on any failure.
 */
using System;
using Welririx.Billing.BatchProcesses.PenaltyRun.Common;
using Welririx.Core;
using Welririx.Core.BatchManager.BatchTasks;
using Welririx.Core.Business;

namespace Welririx.Billing.BatchProcesses.PenaltyRun.Tasks
{
    public class StatisticTask : WelririxContextTask
    {
        /// <summary>
        /// This property uses an as-cast, so a context of another type reads as null. Invoke then
        /// fails with an exception, which its catch turns into an error result.
        /// </summary>
        public new PenaltyContext Context
        {
          get
          {
            return base.Context as PenaltyContext;
          }
          set
          {
            base.Context = value;
          }
        }

        public StatisticTask()
        {
        }

        public StatisticTask(PenaltyContext context) : base(context)
        {
        }

        public override void Invoke()
        {
            Result res = Result.Success;

            try
            {
                Result ltemp = Result.Success;
                // UpdateProcessProgress runs only after a successful reload.
                ltemp += Context.ClonedPenalty.Load();
                if(ltemp.IsSuccess)
                {
                    ltemp += this.UpdateProcessProgress();
                }
                res += ltemp;
            }
            catch (Exception err)
            {
                res += new Result(this, (Int64)BatchProcessResultsCodes.NonAuthorizedException, ResultSeverity.Error, err);
            }
            // Assignment rather than +=, so this reports only the latest invocation; results from
            // Load and UpdateProcessProgress collect in ltemp and are folded into res above.
            LastInvocationResult = res;
        }

        private Result UpdateProcessProgress()
        {
            Result res = Result.Success;

            res += Context.User.BeginTransaction("UpdateProcessProgress");
            if (res.IsSuccess)
            {
                Context.ClonedPenalty.NumberOfAccounts = Context.Statistics.TotalAccountsProcessed;
                Context.ClonedPenalty.NumberOfExceptions = Context.Statistics.TotalBillsInException;
                Context.ClonedPenalty.RunAverage = this.CalculateAveragePerMinute();
                Context.ClonedPenalty.TotalAmount = Context.Statistics.PenaltyTotalAmount;

                // Once the run is complete, only the stop time is written. Before that, the start
                // time and the account total are each set on the first update that has a value and
                // left alone afterwards.
                if (Context.Statistics.IsComplete)
                {
                    Context.ClonedPenalty.StopDateTime = Context.Statistics.StopDateTime;
                }
                else
                {
                    if (Context.ClonedPenalty.StartDateTime == NullDefault.DateTimeDefault)
                    {
                        Context.ClonedPenalty.StartDateTime = Context.Statistics.StartDateTime;
                    }
                    if (Context.Statistics.TotalAccountsConsidered > 0 &&  Context.ClonedPenalty.TotalNumberOfAccounts == 0)
                    {
                        Context.ClonedPenalty.TotalNumberOfAccounts = Context.Statistics.TotalAccountsConsidered;
                    }
                }

                res += Context.ClonedPenalty.Update();
            }
            if(res.IsSuccess)
            {
                res += Context.User.CommitTransaction("UpdateProcessProgress");
            }
            else
            {
                res += Context.User.RollBackTransaction("UpdateProcessProgress");
                // The added error repeats res's own description, so the message carries the
                // original failure text.
                res += new Result((Int64)BatchProcessResultsCodes.NonAuthorizedException, ResultSeverity.Error, "Error occurred in Statistics::UpdateProcessProgress()." + res.Description);
            }
            return res;
        }


        private double CalculateAveragePerMinute()
        {
            double numberOfAccounts;
            DateTime now = DateTime.Now;
            // Elapsed time is measured from the penalty's RunDate to now. For example, 300
            // processed accounts over 600 seconds give 0.5 per second, which becomes 30 per minute
            // after multiplying by 60 and rounding.
            var temp = new TimeSpan(now.Ticks - Context.ClonedPenalty.RunDate.Ticks);
            double numberOfSeconds = temp.TotalSeconds;

            if (numberOfSeconds > 0)
            {
                numberOfAccounts = Context.Statistics.TotalAccountsProcessed / numberOfSeconds;
            }
            else
            {
                // With no positive elapsed time, the raw count is used as the per-second rate, so
                // 5 accounts give 300.
                numberOfAccounts = Context.Statistics.TotalAccountsProcessed;
            }
            double avgPerSecond = Math.Round(numberOfAccounts * 60, 0);

            if (Context.Statistics.TotalAccountsProcessed > 0)
            {
                // A run that has processed any accounts never reports 0. For example, 1 account
                // over 7200 seconds gives about 0.008 per minute, which rounds to 0 and is raised
                // to 1.
                if (avgPerSecond == 0)
                {
                    avgPerSecond = 1;
                }
            }

            return Converter.CastToInt(avgPerSecond);
        }


    }
}
