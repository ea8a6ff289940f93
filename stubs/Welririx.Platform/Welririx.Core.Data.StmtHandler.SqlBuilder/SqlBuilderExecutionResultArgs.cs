// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    public class SqlBuilderExecutionResultArgs : EventArgs
    {
        private readonly List<AssociatedObjectResult<object>> _failures;

        internal SqlBuilderExecutionResultArgs(List<AssociatedObjectResult<object>> failures)
        {
            _failures = failures;
        }

        /// <summary>The failed rows whose component is a T.</summary>
        public IEnumerable<AssociatedObjectResult<T>> GetResultFailures<T>()
        {
            return _failures.Where(f => f.AssociatedObject is T).Select(f => new AssociatedObjectResult<T>((T)f.AssociatedObject, f.FailedResult)).ToList();
        }
    }
}
