// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Data;

namespace Welririx.Core.Data
{
    /// <summary>Runs SQL on a provider; failures come back as failed results.</summary>
    public static class DataServices
    {
        public static Result ExecSQL(CDBProvider provider, string sql, out IDataReader reader)
        {
            return ExecSQL(provider, sql, null, out reader);
        }

        public static Result ExecSQL(CDBProvider provider, string sql, IEnumerable<DBParameter> parameters, out IDataReader reader)
        {
            reader = null;
            try
            {
                reader = provider.Query(sql, parameters).CreateDataReader();
                return Result.Success;
            }
            catch (Exception e)
            {
                return Failed(sql, e);
            }
        }

        public static Result ExecSQL(CDBProvider provider, string sql, out DataSet dataSet)
        {
            return ExecSQL(provider, sql, null, out dataSet);
        }

        public static Result ExecSQL(CDBProvider provider, string sql, IEnumerable<DBParameter> parameters, out DataSet dataSet)
        {
            dataSet = null;
            try
            {
                dataSet = provider.QuerySet(sql, parameters);
                return Result.Success;
            }
            catch (Exception e)
            {
                return Failed(sql, e);
            }
        }

        public static Result ExecSQLNonSelect(CDBProvider provider, string sql, IEnumerable<DBParameter> parameters)
        {
            int rows;
            return ExecSqlNonSelect(provider, sql, parameters, out rows);
        }

        public static Result ExecSqlNonSelect(CDBProvider provider, string sql, out int rowsAffected)
        {
            return ExecSqlNonSelect(provider, sql, null, out rowsAffected);
        }

        public static Result ExecSqlNonSelect(CDBProvider provider, string sql, IEnumerable<DBParameter> parameters, out int rowsAffected)
        {
            rowsAffected = 0;
            try
            {
                rowsAffected = provider.Execute(sql, parameters);
                return Result.Success;
            }
            catch (Exception e)
            {
                return Failed(sql, e);
            }
        }

        public static Result ExecSQLNonSelect(CDBProvider provider, string sql, IEnumerable<DBParameter> parameters, out int rowsAffected)
        {
            return ExecSqlNonSelect(provider, sql, parameters, out rowsAffected);
        }

        /// <summary>Runs a statement; a stored procedure is called with its parameters in order.</summary>
        public static Result ExecSqlNonSelect(CDBProvider provider, DBStmtAndAll statement, out int rowsAffected)
        {
            string sql = statement.Statement;
            if (statement.StatementType == DBStatementType.StoredProcedure)
            {
                var names = new List<string>();
                foreach (var p in statement.Parameters)
                    names.Add("@" + p.Name.TrimStart('@', ':'));
                sql = "CALL " + statement.Statement + "(" + string.Join(", ", names) + ")";
            }
            return ExecSqlNonSelect(provider, sql, statement.Parameters, out rowsAffected);
        }

        private static Result Failed(string sql, Exception e)
        {
            return new Result(null, 1, ResultSeverity.Error, "SQL failed: " + sql, e);
        }
    }
}
