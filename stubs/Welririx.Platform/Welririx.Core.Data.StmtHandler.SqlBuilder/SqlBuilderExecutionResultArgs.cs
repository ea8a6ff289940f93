// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>What an execution wrote: the objects whose rows succeeded and those that failed.</summary>
    public class SqlBuilderExecutionResultArgs : EventArgs
    {
        private readonly List<object> _successes;
        private readonly List<AssociatedObjectResult<object>> _failures;

        public SqlBuilderExecutionResultArgs(List<object> successes, List<AssociatedObjectResult<object>> failures)
        {
            _successes = successes;
            _failures = failures;
        }

        public IEnumerable<T> GetSuccessfulObjects<T>()
        {
            return _successes.OfType<T>().ToList();
        }

        /// <summary>The failed rows whose object is a T.</summary>
        public IEnumerable<AssociatedObjectResult<T>> GetResultFailures<T>()
        {
            return _failures.Where(f => f.AssociatedObject is T).Select(f => new AssociatedObjectResult<T>((T)f.AssociatedObject, f.FailedResult)).ToList();
        }
    }
}
