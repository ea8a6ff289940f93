// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Data;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>Runs a statement on the user's provider (in its open transaction, if any).</summary>
    public static class DatabaseOperations
    {
        public static Result ExecuteNonSelectQuery(string sql, IAccessUser user)
        {
            return ExecuteNonSelectQuery(sql, null, user);
        }

        public static Result ExecuteNonSelectQuery(string sql, DBParameterCollection parameters, IAccessUser user)
        {
            try
            {
                user.GetProvider().Execute(sql, parameters);
                return Result.Success;
            }
            catch (Exception e)
            {
                return new Result(null, 1, ResultSeverity.Error, "SQL failed: " + sql, e);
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

        public static Result ExecuteSelectQuery(string sql, DBParameterCollection parameters, IAccessUser user, ref DataSet dataSet)
        {
            return DataServices.ExecSQL(user.GetProvider(), sql, parameters, out dataSet);
        }

        /// <summary>The next value of the table's key sequence, BILLING.ZEQ_table.</summary>
        public static Result GetOraclePrimaryKey(string table, IAccessUser user, ref int key)
        {
            return GetOraclePrimaryKey("BILLING", table, user, ref key);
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
