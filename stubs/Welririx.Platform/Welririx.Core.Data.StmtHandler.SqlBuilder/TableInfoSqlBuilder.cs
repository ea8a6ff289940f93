// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>
    /// The rows of one table: Execute writes each row with its own statement (an INSERT, or an
    /// UPDATE by its where values), hands a generated key to the pk-bind delegate, and raises
    /// AfterExecution. A duplicate key fails its row with code 6011.
    /// </summary>
    public class TableInfoSqlBuilder : ITableInfoSqlBuilder
    {
        public const long DuplicateKeyCode = 6011;

        private readonly CDBProvider _provider;
        private readonly List<Row> _rows = new List<Row>();
        private Action<object, object> _pkBind;

        public TableInfoSqlBuilder(CDBProvider provider, Type component, string schema, string table, bool isUpdate)
        {
            _provider = provider;
            Component = component;
            Schema = schema;
            Table = table;
            IsUpdate = isUpdate;
        }

        public Type Component { get; private set; }
        public string Schema { get; private set; }
        public string Table { get; private set; }
        public bool IsUpdate { get; private set; }
        public bool HasExecuted { get; private set; }

        public event EventHandler<SqlBuilderExecutedEventArgs> AfterExecution;

        /// <summary>The where values of the row added last.</summary>
        public ISqlBuilderValues Where
        {
            get { return _rows.Count == 0 ? null : _rows[_rows.Count - 1].Where; }
        }

        public ISqlBuilderValues AssociateWith(object associatedObject)
        {
            var row = new Row(associatedObject);
            _rows.Add(row);
            return row.Values;
        }

        public void SetPkBindDelegate(Action<object, object> pkBind)
        {
            _pkBind = pkBind;
        }

        public Result Execute(out int recordsAffected)
        {
            HasExecuted = true;
            recordsAffected = 0;
            var successes = new List<object>();
            var failures = new List<KeyValuePair<object, Result>>();
            foreach (var row in _rows)
            {
                try
                {
                    var parameters = row.Values.Items.Select((v, i) => new DBParameter("V" + i, v.Value)).ToList();
                    string sql;
                    if (IsUpdate)
                    {
                        var wheres = row.Where.Items.Select((v, i) => new DBParameter("W" + i, v.Value)).ToList();
                        sql = "UPDATE " + Schema + "." + Table + " SET " + string.Join(", ", row.Values.Items.Select((v, i) => v.Column + " = @V" + i))
                            + " WHERE " + string.Join(" AND ", row.Where.Items.Select((v, i) => v.Column + " = @W" + i));
                        parameters.AddRange(wheres);
                    }
                    else
                    {
                        sql = "INSERT INTO " + Schema + "." + Table + " (" + string.Join(", ", row.Values.Items.Select(v => v.Column)) + ") VALUES ("
                            + string.Join(", ", row.Values.Items.Select((v, i) => "@V" + i)) + ")";
                    }
                    long key = 0;
                    recordsAffected += _provider.Run(sql, parameters, command =>
                    {
                        int count = command.ExecuteNonQuery();
                        key = command.LastInsertedId;
                        return count;
                    });
                    if (_pkBind != null && !IsUpdate)
                        _pkBind(row.AssociatedObject, key);
                    successes.Add(row.AssociatedObject);
                }
                catch (MySqlException e) when (e.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
                {
                    failures.Add(new KeyValuePair<object, Result>(row.AssociatedObject, new Result(this, DuplicateKeyCode, ResultSeverity.Error, "Duplicate row in " + Schema + "." + Table, e)));
                }
                catch (Exception e)
                {
                    failures.Add(new KeyValuePair<object, Result>(row.AssociatedObject, new Result(this, 1, ResultSeverity.Error, "Row not written to " + Schema + "." + Table, e)));
                }
            }
            _rows.Clear();

            var handler = AfterExecution;
            if (handler != null)
                handler(this, new SqlBuilderExecutedEventArgs(successes, failures));
            return failures.Count == 0 ? Result.Success
                : new Result(this, failures[0].Value.Code, ResultSeverity.Error, failures.Count + " row(s) not written to " + Schema + "." + Table + ": " + failures[0].Value.Description);
        }

        private class Row
        {
            public Row(object associatedObject)
            {
                AssociatedObject = associatedObject;
                Values = new ValueList();
                Where = new ValueList();
            }

            public object AssociatedObject { get; private set; }
            public ValueList Values { get; private set; }
            public ValueList Where { get; private set; }
        }

        private class ValueList : ISqlBuilderValues
        {
            public readonly List<KeyValuePair<string, object>> Pairs = new List<KeyValuePair<string, object>>();

            public IEnumerable<(string Column, object Value)> Items
            {
                get { return Pairs.Select(p => (p.Key, p.Value)); }
            }

            public ISqlBuilderValues SetValueFor(string column, object value, Type type)
            {
                Pairs.Add(new KeyValuePair<string, object>(column, value));
                return this;
            }

            public ISqlBuilderValues SetValueFor(string column, object value, Type type, bool annotate)
            {
                return SetValueFor(column, value, type);
            }
        }
    }
}
