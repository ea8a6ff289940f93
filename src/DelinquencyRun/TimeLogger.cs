/*
 * Keeps named TimeLog entries, creating each one on first use, and times actions under those
 * names.
 */
namespace Welririx.Billing.BatchProcesses.DelinquencyRun
{
    using System.Collections.Generic;


    public class TimeLogger
    {
        private IDictionary<string, TimeLog> _list;

        public IDictionary<string, TimeLog> List
        {
            get { return _list; }
        }

        public TimeLogger()
        {
            _list = new Dictionary<string, TimeLog>();
        }

        public TimeLog Get(string id)
        {
            // An unknown id gets a new TimeLog, so Get, StartLog and StopLog never fail on a
            // missing key.
            if (!_list.Keys.Contains(id))
            {
                _list.Add(id, new TimeLog());
            }
            return _list[id];
        }

        public void Monitor(string id, System.Action run)
        {
            StartLog(id);
            // If run throws, StopLog is not reached, so that id's time and count stay unchanged.
            run.Invoke();
            StopLog(id);
        }

        public void StartLog(string id)
        {
            Get(id).StartLog();
        }

        public void StopLog(string id)
        {
            Get(id).StopLog();
        }

        public void Clear()
        {
            _list.Clear();
        }
    }
}
