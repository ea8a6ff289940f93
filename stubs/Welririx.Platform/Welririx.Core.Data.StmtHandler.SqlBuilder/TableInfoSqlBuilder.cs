// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;
using Welririx.Core.Schema;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>
    /// Collects rows (an object's values, and for updates its where conditions) and writes them on
    /// its provider with one statement a row; a generated key goes to the pk-bind delegate. A
    /// duplicate key fails its row with code 6011. The table of a component is named by the
    /// BusinessTable attribute of its interface, or else is BILLING and the interface's name without
    /// the I (IAccountActivity: BILLING.ACCOUNTACTIVITY; IAccountTransaction: BILLING.ACCTTRAN).
    /// </summary>
    public abstract class TableInfoSqlBuilder : ITableInfoSqlBuilder
    {
        public const long DuplicateKeyCode = 6011;

        private static readonly Dictionary<string, string> Tables = new Dictionary<string, string>
        {
            { "IAccountTransaction", "BILLING.ACCTTRAN" }
        };

        private readonly List<Row> _rows = new List<Row>();
        private Action<object, object> _pkBind;

        protected TableInfoSqlBuilder(CDBProvider provider, Type component)
        {
            Provider = provider;
            Component = component;
            var table = BusinessSchema.TableOf(component);
            if (table == null && !Tables.TryGetValue(component.Name, out table))
                table = "BILLING." + component.Name.Substring(1).ToUpperInvariant();
            Schema = table.Substring(0, table.IndexOf('.'));
            Table = table.Substring(table.IndexOf('.') + 1);
        }

        public CDBProvider Provider { get; private set; }
        public Type Component { get; private set; }
        public string Schema { get; private set; }
        public string Table { get; private set; }
        public bool HasExecuted { get; private set; }
        internal abstract bool IsUpdate { get; }

        public event EventHandler<SqlBuilderExecutionResultArgs> AfterExecution;

        /// <summary>The row being given values: the last one started, or a new one.</summary>
        internal Row Current
        {
            get
            {
                lock (_rows)
                {
                    if (_rows.Count == 0)
                        _rows.Add(new Row(null));
                    return _rows[_rows.Count - 1];
                }
            }
        }

        /// <summary>The where conditions of the current row.</summary>
        public ISqlBuilderValues Where
        {
            get { return new Values(Current, true); }
        }

        public ISqlBuilderValues AssociateWith(object associatedObject)
        {
            var row = new Row(associatedObject);
            lock (_rows) _rows.Add(row);
            return new Values(row, false);
        }

        public void SetPkBindDelegate(Action<object, object> pkBind)
        {
            _pkBind = pkBind;
        }

        /// <summary>Writes every row, each on its own; a failed row does not stop the others. The rows are then cleared.</summary>
        public Result Execute(out int recordsAffected)
        {
            recordsAffected = 0;
            var result = Write(false, ref recordsAffected);
            ClearValues();
            return result;
        }

        /// <summary>
        /// Writes every row, within the provider's open transaction or, with autoCommit, within one
        /// of its own. The first failing row stops the execution.
        /// </summary>
        public Result Execute(bool autoCommit, ref int recordsAffected)
        {
            var result = autoCommit ? Provider.BeginTransaction("TableInfoSqlBuilder.Execute") : Result.Success;
            if (result.HasFailed)
                return result;
            result += Write(true, ref recordsAffected);
            if (autoCommit)
                result += result.HasFailed ? Provider.Rollback("TableInfoSqlBuilder.Execute") : Provider.Commit("TableInfoSqlBuilder.Execute");
            return result;
        }

        public void ClearValues()
        {
            lock (_rows) _rows.Clear();
        }

        private Result Write(bool stopAtFailure, ref int recordsAffected)
        {
            HasExecuted = true;
            List<Row> rows;
            lock (_rows) rows = _rows.Where(r => r.Values.Count > 0).ToList();
            var successes = new List<object>();
            var failures = new List<AssociatedObjectResult<object>>();
            foreach (var row in rows)
            {
                var parameters = new List<DBParameter>();
                try
                {
                    long key = 0;
                    recordsAffected += Provider.Run(Render(row, parameters), parameters, command =>
                    {
                        int count = command.ExecuteNonQuery();
                        key = command.LastInsertedId;
                        return count;
                    });
                    var insert = this as InsertSqlBuilder;
                    if (_pkBind != null && insert != null && insert.BindIdentity)
                        _pkBind(row.AssociatedObject, key);
                    successes.Add(row.AssociatedObject);
                }
                catch (Exception e)
                {
                    var duplicate = e is MySqlException && ((MySqlException)e).ErrorCode == MySqlErrorCode.DuplicateKeyEntry;
                    failures.Add(new AssociatedObjectResult<object>(row.AssociatedObject,
                        new Result(this, duplicate ? DuplicateKeyCode : 1, ResultSeverity.Error, (duplicate ? "Duplicate row in " : "Row not written to ") + Schema + "." + Table, e)));
                    if (stopAtFailure)
                        break;
                }
            }

            var handler = AfterExecution;
            if (handler != null)
                handler(this, new SqlBuilderExecutionResultArgs(successes, failures));
            return failures.Count == 0 ? Result.Success
                : new Result(this, failures[0].FailedResult.Code, ResultSeverity.Error, failures.Count + " row(s) not written to " + Schema + "." + Table + ": " + failures[0].FailedResult.Description);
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
            if (value == null || value == DBNull.Value || type == null || value is Literal)
                return value ?? DBNull.Value;
            if (value is Enum)
                return System.Convert.ToInt32(value);
            if (value is bool && type == typeof(string))
                return (bool)value ? "Y" : "N";
            try
            {
                return System.Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (InvalidCastException)
            {
                return value;
            }
        }

        internal class Row
        {
            public Row(object associatedObject)
            {
                AssociatedObject = associatedObject;
            }

            public object AssociatedObject { get; private set; }
            public List<(string Column, object Value)> Values { get; } = new List<(string Column, object Value)>();
            public List<Condition> Where { get; } = new List<Condition>();

            public void Set(string column, object value)
            {
                Values.RemoveAll(v => string.Equals(v.Column, column, StringComparison.OrdinalIgnoreCase));
                Values.Add((column, value));
            }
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

        private class Values : ISqlBuilderValues
        {
            private readonly Row _row;
            private readonly bool _where;

            public Values(Row row, bool where)
            {
                _row = row;
                _where = where;
            }

            public ISqlBuilderValues SetValueFor(string column, object value, Type type)
            {
                return SetValueFor(column, value, type, true);
            }

            public ISqlBuilderValues SetValueFor(string column, object value, Type type, bool andWithPrevious)
            {
                if (_where)
                    _row.Where.Add(new Condition(column, Convert(value, type), andWithPrevious));
                else
                    _row.Set(column, Convert(value, type));
                return this;
            }

            public ISqlBuilderValues SetValueFor(BusinessAttribute attribute, object value, Type type)
            {
                return SetValueFor(attribute.ColumnName, value, type);
            }
        }
    }
}
