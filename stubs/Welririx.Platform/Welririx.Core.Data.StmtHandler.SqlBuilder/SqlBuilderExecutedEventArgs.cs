// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>What an Execute wrote: the objects whose rows succeeded and those that failed.</summary>
    public class SqlBuilderExecutedEventArgs : EventArgs
    {
        private readonly List<object> _successes;
        private readonly List<KeyValuePair<object, Result>> _failures;

        public SqlBuilderExecutedEventArgs(List<object> successes, List<KeyValuePair<object, Result>> failures)
        {
            _successes = successes;
            _failures = failures;
        }

        public IEnumerable<T> GetSuccessfulObjects<T>()
        {
            return _successes.OfType<T>().ToList();
        }

        public IEnumerable<AssociatedObjectResult<T>> GetResultFailures<T>()
        {
            return _failures.Where(f => f.Key is T).Select(f => new AssociatedObjectResult<T>((T)f.Key, f.Value)).ToList();
        }
    }
}
