// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>SQL on the provider of a user.</summary>
    public static class DatabaseOperations
    {
        public static Result ExecuteSelectQuery(string sql, DBParameterCollection parameters, IAccessUser user, ref DataSet dataSet)
        {
            return DataServices.ExecSQL(user.GetProvider(), sql, parameters, out dataSet);
        }

        public static Result ExecuteSelectQuery(string sql, IAccessUser user, ref DataSet dataSet)
        {
            return ExecuteSelectQuery(sql, null, user, ref dataSet);
        }

        public static Result ExecuteNonSelectQuery(string sql, DBParameterCollection parameters, IAccessUser user, out int rowsAffected)
        {
            return DataServices.ExecSqlNonSelect(user.GetProvider(), sql, parameters, out rowsAffected);
        }

        public static Result ExecuteNonSelectQuery(string sql, DBParameterCollection parameters, IAccessUser user)
        {
            int rowsAffected;
            return ExecuteNonSelectQuery(sql, parameters, user, out rowsAffected);
        }

        public static Result ExecuteNonSelectQuery(string sql, IAccessUser user)
        {
            return ExecuteNonSelectQuery(sql, null, user);
        }

        public static Result ExecuteNonSelectQuery(DBStmtAndAll statement, IAccessUser user, out int rowsAffected)
        {
            return DataServices.ExecSqlNonSelect(user.GetProvider(), statement, out rowsAffected);
        }

        /// <summary>The next key of a table, from its sequence BILLING.ZEQ_&lt;table&gt;.</summary>
        public static Result GetOraclePrimaryKey(string table, IAccessUser user, ref int key)
        {
            long longKey = key;
            var result = GetOraclePrimaryKey(table, user, ref longKey);
            key = (int)longKey;
            return result;
        }

        public static Result GetOraclePrimaryKey(string table, IAccessUser user, ref long key)
        {
            try
            {
                key = Converter.CastToLong(user.GetProvider().Scalar("SELECT BILLING.ZEQ_" + table.ToUpperInvariant() + ".NEXTVAL FROM DUAL", null));
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(typeof(DatabaseOperations), 1, ResultSeverity.Error, "No key for " + table, e);
            }
        }

        /// <summary>Runs an insert that ends by selecting the new key, and returns that key.</summary>
        public static Result ExecuteNonSelectAndGetPrimaryKey(string sql, DBParameterCollection parameters, IAccessUser user, ref long key)
        {
            try
            {
                key = Converter.CastToLong(user.GetProvider().Scalar(sql, parameters));
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(typeof(DatabaseOperations), 1, ResultSeverity.Error, "SQL failed: " + sql, e);
            }
        }


        /// <summary>Runs an insert followed by a select of the new identity and returns that key.</summary>
        public static Result ExecuteNonSelectAndGetPrimaryKey(string sql, DBParameterCollection parameters, IAccessUser user, ref int key)
        {
            try
            {
                key = Converter.CastToInt(user.GetProvider().Scalar(sql, parameters));
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(null, 1, ResultSeverity.Error, "SQL failed: " + sql, e);
            }
        }


        /// <summary>The next value of the table's key sequence, schema.ZEQ_table.</summary>
        public static Result GetOraclePrimaryKey(string schema, string table, IAccessUser user, ref int key)
        {
            try
            {
                key = Converter.CastToInt(user.GetProvider().Scalar("SELECT " + schema + ".ZEQ_" + table + ".NEXTVAL FROM DUAL", null));
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(null, 1, ResultSeverity.Error, "No key from sequence " + schema + ".ZEQ_" + table, e);
            }
        }
    }
}
