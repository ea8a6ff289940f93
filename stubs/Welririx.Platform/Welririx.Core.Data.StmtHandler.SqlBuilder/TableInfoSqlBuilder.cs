// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;
using Welririx.Core.Schema;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>
    /// Collects rows (a component's values, and for updates its WHERE conditions) and writes them
    /// on its provider with one statement a row.
    /// </summary>
    public abstract class TableInfoSqlBuilder : ITableInfoSqlBuilder
    {
        private readonly List<Row> _rows = new List<Row>();

        protected TableInfoSqlBuilder(CDBProvider provider, string table)
        {
            Provider = provider;
            Table = table;
        }

        public CDBProvider Provider { get; private set; }

        internal string Table { get; private set; }

        public event EventHandler<SqlBuilderExecutionResultArgs> AfterExecution;

        /// <summary>The row being given values: the last one started, or a new one.</summary>
        internal Row Current
        {
            get
            {
                if (_rows.Count == 0)
                    _rows.Add(new Row(null));
                return _rows[_rows.Count - 1];
            }
        }

        public ITableInfoSqlBuilder AssociateWith(object component)
        {
            _rows.Add(new Row(component));
            return this;
        }

        public ITableInfoSqlBuilder SetValueFor(BusinessAttribute attribute, object value, Type type)
        {
            Current.Values[attribute.ColumnName] = Convert(value, type);
            return this;
        }

        /// <summary>
        /// Writes every row, within the provider's open transaction or, with autoCommit, within one
        /// of its own. The first failing row stops the execution; AfterExecution names it.
        /// </summary>
        public Result Execute(bool autoCommit, ref int recordsAffected)
        {
            var failures = new List<AssociatedObjectResult<object>>();
            var result = autoCommit ? Provider.BeginTransaction("TableInfoSqlBuilder.Execute") : Result.Success;
            if (result.HasFailed)
                return result;
            foreach (var row in _rows.Where(r => r.Values.Count > 0))
            {
                var parameters = new List<DBParameter>();
                try
                {
                    recordsAffected += Provider.Execute(Render(row, parameters), parameters);
                }
                catch (Exception e)
                {
                    result += new Result(this, 1, ResultSeverity.Error, "Writing a row of " + Table + " failed", e);
                    failures.Add(new AssociatedObjectResult<object>(row.Component, result));
                    break;
                }
            }
            if (autoCommit)
                result += result.HasFailed ? Provider.Rollback("TableInfoSqlBuilder.Execute") : Provider.Commit("TableInfoSqlBuilder.Execute");
            var handler = AfterExecution;
            if (handler != null)
                handler(this, new SqlBuilderExecutionResultArgs(failures));
            return result;
        }

        public void ClearValues()
        {
            _rows.Clear();
        }

        /// <summary>The statement that writes the row; its values go into parameters.</summary>
        internal abstract string Render(Row row, List<DBParameter> parameters);

        internal static string Parameter(List<DBParameter> parameters, object value)
        {
            var name = "v" + parameters.Count;
            parameters.Add(new DBParameter(name, value));
            return "@" + name;
        }

        internal static object Convert(object value, Type type)
        {
            if (value == null || value == DBNull.Value || type == null)
                return value ?? DBNull.Value;
            return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal class Row
        {
            public Row(object component)
            {
                Component = component;
            }

            public object Component { get; private set; }
            public Dictionary<string, object> Values { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public List<Condition> Where { get; } = new List<Condition>();
        }

        internal class Literal
        {
            public Literal(string sql)
            {
                Sql = sql;
            }

            public string Sql { get; private set; }
        }

        internal class Condition
        {
            public Condition(string column, object value, bool andWithPrevious)
            {
                Column = column;
                Value = value;
                AndWithPrevious = andWithPrevious;
            }

            public string Column { get; private set; }
            public object Value { get; private set; }
            public bool AndWithPrevious { get; private set; }
        }
    }
}
