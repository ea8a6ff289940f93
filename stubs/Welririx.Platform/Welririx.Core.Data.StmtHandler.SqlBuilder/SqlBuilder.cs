// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Welririx.Core;
using Welririx.Core.Security;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>
    /// Base of the insert and update builders: holds the rows and runs one statement a row on
    /// the provider (inside its open transaction, if any), then raises AfterExecution.
    /// </summary>
    public abstract class SqlBuilder : ITableInfoSqlBuilder
    {
        private Action<object, object> _bind;

        protected SqlBuilder(CDBProvider provider, TableInfo tableInfo)
        {
            Provider = provider;
            TableInfo = tableInfo;
        }

        public CDBProvider Provider { get; set; }
        public TableInfo TableInfo { get; private set; }
        public string Schema { get { return TableInfo.Schema; } }
        public string Table { get { return TableInfo.Table; } }
        public bool IsExecuted { get; private set; }

        public event SqlBuilderExecutionHandler AfterExecution;

        internal SqlBuilderRow CurrentRow
        {
            get
            {
                // A builder made for one row (no AssociateWith) starts its row at the first value.
                if (TableInfo.Data.Count == 0)
                    TableInfo.Data.Add(new SqlBuilderRow(null));
                return TableInfo.Data[TableInfo.Data.Count - 1];
            }
        }

        public IEnumerable<T> GetAssociatedObjects<T>()
        {
            return TableInfo.Data.Select(r => r.AssociatedObject).OfType<T>().ToList();
        }

        public ITableInfoSqlBuilder AssociateWith(object associatedObject)
        {
            TableInfo.Data.Add(new SqlBuilderRow(associatedObject));
            return this;
        }

        public ITableInfoSqlBuilder SetValueFor(string column, object value, Type type)
        {
            var existing = CurrentRow.Values.FirstOrDefault(v => string.Equals(v.Column, column, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                existing = new ColumnValue(column);
                CurrentRow.Values.Add(existing);
            }
            existing.Value = value;
            existing.Literal = null;
            return this;
        }

        public ITableInfoSqlBuilder SetLiteralValueFor(string column, string sqlExpression)
        {
            SetValueFor(column, null, typeof(string));
            CurrentRow.Values.First(v => string.Equals(v.Column, column, StringComparison.OrdinalIgnoreCase)).Literal = sqlExpression;
            return this;
        }

        public void SetPkBindDelegate(Action<object, object> bind)
        {
            _bind = bind;
        }

        public Result Execute(out int rowsAffected)
        {
            return Execute(false, out rowsAffected);
        }

        public Result Execute(bool stopOnFailure, out int rowsAffected)
        {
            rowsAffected = 0;
            var provider = Provider ?? UserSecurityService.CurrentUser.GetProvider();
            var results = new List<KeyValuePair<SqlBuilderRow, Result>>();
            var keys = new List<object>();
            var total = Result.Success;
            foreach (var row in TableInfo.Data)
            {
                Result rowResult;
                try
                {
                    object key;
                    rowsAffected += ExecuteRow(provider, row, out key);
                    if (key != null)
                    {
                        keys.Add(key);
                        if (_bind != null && row.AssociatedObject != null)
                            _bind(row.AssociatedObject, key);
                    }
                    rowResult = Result.Success;
                }
                catch (Exception e)
                {
                    rowResult = new Result(this, 6000, ResultSeverity.Error, "Builder for " + Schema + "." + Table + " failed: " + e.Message, e);
                }
                results.Add(new KeyValuePair<SqlBuilderRow, Result>(row, rowResult));
                total += rowResult;
                if (rowResult.HasFailed && stopOnFailure)
                    break;
            }
            IsExecuted = true;
            var handler = AfterExecution;
            if (handler != null)
                handler(this, new SqlBuilderExecutionResultArgs(this, results, keys));
            return total;
        }

        /// <summary>Runs the statement of one row; key is the generated key of an insert (null otherwise).</summary>
        protected abstract int ExecuteRow(CDBProvider provider, SqlBuilderRow row, out object key);

        protected static void AddParameter(List<DBParameter> parameters, ColumnValue value, string prefix, StringBuilder sql)
        {
            if (value.Literal != null)
            {
                sql.Append(value.Literal);
                return;
            }
            string name = prefix + value.ParameterName.TrimStart('@', ':');
            sql.Append('@').Append(name);
            parameters.Add(new DBParameter(name, value.Value));
        }
    }
}
