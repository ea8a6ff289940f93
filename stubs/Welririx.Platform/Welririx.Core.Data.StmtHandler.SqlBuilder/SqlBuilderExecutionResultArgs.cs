// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;
using Welririx.Core;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>What a builder's run did: the rows that failed and those that succeeded, and the keys it generated.</summary>
    public class SqlBuilderExecutionResultArgs : EventArgs
    {
        private readonly List<KeyValuePair<SqlBuilderRow, Result>> _results;
        private readonly List<object> _keys;

        public SqlBuilderExecutionResultArgs(TableInfoSqlBuilder sqlBuilder, List<KeyValuePair<SqlBuilderRow, Result>> results, List<object> keys)
        {
            SqlBuilder = sqlBuilder;
            _results = results;
            _keys = keys;
        }

        public TableInfoSqlBuilder SqlBuilder { get; private set; }

        public IEnumerable<AssociatedObjectResult<T>> GetResultFailures<T>()
        {
            return _results.Where(r => r.Value.HasFailed && r.Key.AssociatedObject is T)
                .Select(r => new AssociatedObjectResult<T>((T)r.Key.AssociatedObject, r.Value)).ToList();
        }

        public IEnumerable<T> GetSuccessfulObjects<T>()
        {
            return _results.Where(r => r.Value.IsSuccess && r.Key.AssociatedObject is T)
                .Select(r => (T)r.Key.AssociatedObject).ToList();
        }

        /// <summary>Hands the generated keys to the given rows, by position.</summary>
        public void BindKeys<T>(T[] rows, Action<T, object> bind)
        {
            for (int i = 0; i < rows.Length && i < _keys.Count; i++)
                bind(rows[i], _keys[i]);
        }
    }
}
