/*
 * Adds up wall-clock time and a call count over repeated StartLog and StopLog pairs; for example,
 * two runs of 2 seconds each give a Time of 4 seconds and an ExecutionCount of 2.
 */
namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{
    using System;

    public class TimeLog
    {
        private DateTime _start;

        public int ExecutionCount { get; private set; }

        public TimeSpan Time { get; private set; }

        public TimeLog()
        {
            Time = new TimeSpan();
            ExecutionCount = 0;
        }

        public void StartLog()
        {
            _start = DateTime.Now;
        }

        public void StopLog()
        {
            var time = DateTime.Now - _start;
            Time += time;
            ExecutionCount += 1;
        }
    }
}
