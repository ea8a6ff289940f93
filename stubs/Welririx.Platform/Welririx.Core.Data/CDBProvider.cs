// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;
using MySqlConnector;
using Welririx.Core.Business;
using Welririx.Core.Data.StmtHandler.SqlBuilder;

namespace Welririx.Core.Data
{
    /// <summary>
    /// A connection to the database (MariaDB in Oracle mode, through MySqlConnector). Outside a
    /// transaction every statement takes a pooled connection of its own; BeginTransaction holds
    /// one connection until the outermost named transaction commits or rolls back, and reads
    /// committed rows, as the billing database server does.
    /// </summary>
    public class CDBProvider
    {
        private readonly object _sync = new object();
        private MySqlConnection _connection;
        private MySqlTransaction _transaction;
        private readonly Stack<string> _transactionNames = new Stack<string>();

        public CDBProvider(string connectionString)
        {
            // A parameter that a statement names but the caller does not bind reads as NULL.
            ConnectionString = connectionString.IndexOf("AllowUserVariables", StringComparison.OrdinalIgnoreCase) >= 0
                ? connectionString : connectionString.TrimEnd(';') + ";AllowUserVariables=True";
            Dialect = new Provider.Dialect.Dialect();
        }

        public string ConnectionString { get; private set; }
        public Provider.Dialect.Dialect Dialect { get; private set; }
        public PlatformVendor PlatformVendor { get { return PlatformVendor.Oracle; } }
        public bool IsSQLServer { get { return false; } }
        public bool IsOracle { get { return true; } }
        public bool InTransaction { get { return _transaction != null; } }

        /// <summary>Makes SQL builders that run on this provider.</summary>
        public StmtHandler.SqlBuilder.SqlBuilderFactory SqlBuilder { get { return new StmtHandler.SqlBuilder.SqlBuilderFactory(this); } }

        public object Clone()
        {
            return new CDBProvider(ConnectionString);
        }

        /// <summary>
        /// Runs the work again (up to three times in all) while it asks for a retry; a deadlock
        /// outside a transaction is tried once more.
        /// </summary>
        public Result ExecuteWithRetry(Func<Result> work)
        {
            Result result;
            try
            {
                result = work();
            }
            catch (MySqlException e) when (e.ErrorCode == MySqlErrorCode.LockDeadlock && !InTransaction)
            {
                result = work();
            }
            for (int attempt = 1; attempt < 3 && result.Severity == ResultSeverity.Retry; attempt++)
                result = work();
            return result;
        }

        public Result BeginTransaction(string name)
        {
            lock (_sync)
            {
                try
                {
                    if (_transaction == null)
                    {
                        _connection = new MySqlConnection(ConnectionString);
                        _connection.Open();
                        _transaction = _connection.BeginTransaction(IsolationLevel.ReadCommitted);
                    }
                    _transactionNames.Push(name);
                    return Result.Success;
                }
                catch (Exception e)
                {
                    CloseTransaction();
                    return new Result(this, 1, ResultSeverity.Error, "BeginTransaction " + name, e);
                }
            }
        }

        public Result Commit(string name)
        {
            return EndTransaction(name, true);
        }

        public Result Rollback(string name)
        {
            return EndTransaction(name, false);
        }

        private Result EndTransaction(string name, bool commit)
        {
            lock (_sync)
            {
                if (_transaction == null)
                    return new Result(this, 2, ResultSeverity.Error, "No transaction is open for " + name);
                try
                {
                    if (!commit)
                    {
                        _transaction.Rollback();
                        CloseTransaction();
                        return Result.Success;
                    }
                    _transactionNames.Pop();
                    if (_transactionNames.Count == 0)
                    {
                        _transaction.Commit();
                        CloseTransaction();
                    }
                    return Result.Success;
                }
                catch (Exception e)
                {
                    CloseTransaction();
                    return new Result(this, 3, ResultSeverity.Error, (commit ? "Commit " : "Rollback ") + name, e);
                }
            }
        }

        private void CloseTransaction()
        {
            _transactionNames.Clear();
            if (_transaction != null) _transaction.Dispose();
            if (_connection != null) _connection.Dispose();
            _transaction = null;
            _connection = null;
        }

        /// <summary>
        /// Runs work on a command for the SQL (the Oracle forms that MariaDB lacks translated by the
        /// dialect), inside the open transaction if there is one.
        /// </summary>
        public T Run<T>(string sql, IEnumerable<DBParameter> parameters, Func<MySqlCommand, T> work)
        {
            lock (_sync)
            {
                MySqlConnection connection = _connection;
                bool own = connection == null;
                if (own)
                {
                    connection = new MySqlConnection(ConnectionString);
                    connection.Open();
                }
                try
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = Dialect.Translate(sql);
                        command.Transaction = _transaction;
                        if (parameters != null)
                        {
                            foreach (var p in parameters)
                            {
                                var name = p.Name.StartsWith("@") || p.Name.StartsWith(":") ? p.Name.Substring(1) : p.Name;
                                var parameter = command.Parameters.AddWithValue("@" + name, NullDefault.ToDb(p.Value));
                                parameter.Direction = p.Direction;
                            }
                        }
                        return work(command);
                    }
                }
                finally
                {
                    if (own) connection.Dispose();
                }
            }
        }

        public DataTable Query(string sql, IEnumerable<DBParameter> parameters)
        {
            return Run(sql, parameters, command =>
            {
                using (var reader = command.ExecuteReader())
                {
                    return ReadTable(reader, "Table");
                }
            });
        }

        public DataSet QuerySet(string sql, IEnumerable<DBParameter> parameters)
        {
            return Run(sql, parameters, command =>
            {
                var set = new DataSet();
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                            set.Tables.Add(ReadTable(reader, "Table" + (set.Tables.Count == 0 ? "" : set.Tables.Count.ToString())));
                    }
                    while (reader.NextResult());
                }
                return set;
            });
        }

        /// <summary>
        /// The rows of the current result, every row kept: no key is taken from the source tables,
        /// so rows that share a key column (an account with several activities) stay apart.
        /// </summary>
        private static DataTable ReadTable(IDataReader reader, string name)
        {
            var table = new DataTable(name);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string column = reader.GetName(i);
                string unique = column;
                for (int n = 1; table.Columns.Contains(unique); n++)
                    unique = column + n;
                table.Columns.Add(unique, reader.GetFieldType(i));
            }
            var values = new object[reader.FieldCount];
            while (reader.Read())
            {
                reader.GetValues(values);
                table.Rows.Add(values);
            }
            table.AcceptChanges();
            return table;
        }

        public int Execute(string sql, IEnumerable<DBParameter> parameters)
        {
            return Run(sql, parameters, command => command.ExecuteNonQuery());
        }

        public Result ExecuteAScalarCall(string sql, out object value)
        {
            return ExecuteAScalarCall(sql, null, out value);
        }

        /// <summary>The first column of the first row as a flag (a non-zero number or Y).</summary>
        public bool ExecuteScalarAsBool(string sql, IEnumerable<DBParameter> parameters)
        {
            object value = Scalar(sql, parameters);
            if (value == null || value == DBNull.Value) return false;
            string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture).Trim();
            return text == "Y" || text == "y" || (decimal.TryParse(text, out var number) && number != 0);
        }

        public Result ExecuteAScalarCall(string sql, IEnumerable<DBParameter> parameters, out object value)
        {
            value = null;
            try
            {
                value = Scalar(sql, parameters);
                if (value == DBNull.Value)
                    value = null;
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(this, 1, ResultSeverity.Error, "SQL failed: " + sql, e);
            }
        }

        public object Scalar(string sql, IEnumerable<DBParameter> parameters)
        {
            return Run(sql, parameters, command => command.ExecuteScalar());
        }
    }
}
