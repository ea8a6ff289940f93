// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MySqlConnector;
using Welririx.Core;
using Welririx.Core.Schema;
using Welririx.Core.Security;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>
    /// Base of the insert and update builders: holds the rows and runs one statement a row on
    /// the provider (inside its open transaction, if any), then raises AfterExecution. A row whose
    /// key is already in the table fails with code 6011.
    /// </summary>
    public abstract class TableInfoSqlBuilder : ITableInfoSqlBuilder
    {
        /// <summary>The code of a row whose key is already in the table.</summary>
        public const long DuplicateKeyCode = 6011;

        private Action<object, object> _bind;

        protected TableInfoSqlBuilder(CDBProvider provider, TableInfo tableInfo)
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
                // Values set before any AssociateWith belong to one row of no object.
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

        public ITableInfoSqlBuilder SetValueFor(BusinessAttribute attribute, object value, Type type)
        {
            return SetValueFor(attribute.ColumnName, value, type);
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
            return ExecuteRows(false, out rowsAffected);
        }

        /// <summary>Runs every row, or up to the first failing one; AfterExecution then reports them.</summary>
        protected Result ExecuteRows(bool stopOnFailure, out int rowsAffected)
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
                catch (MySqlException e) when (e.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
                {
                    rowResult = new Result(this, DuplicateKeyCode, ResultSeverity.Error, "Duplicate row in " + Schema + "." + Table + ": " + e.Message, e);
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

        /// <summary>
        /// Writes every row within the provider's open transaction or, with autoCommit, within one
        /// of its own; the first failing row stops the execution. The rows stay until ClearValues.
        /// </summary>
        public Result Execute(bool autoCommit, ref int recordsAffected)
        {
            var provider = Provider ?? UserSecurityService.CurrentUser.GetProvider();
            var result = autoCommit ? provider.BeginTransaction("TableInfoSqlBuilder.Execute") : Result.Success;
            if (result.HasFailed)
                return result;
            int written;
            result += ExecuteRows(true, out written);
            recordsAffected += written;
            if (autoCommit)
                result += result.HasFailed ? provider.Rollback("TableInfoSqlBuilder.Execute") : provider.Commit("TableInfoSqlBuilder.Execute");
            return result;
        }

        public void ClearValues()
        {
            TableInfo.Data.Clear();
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
