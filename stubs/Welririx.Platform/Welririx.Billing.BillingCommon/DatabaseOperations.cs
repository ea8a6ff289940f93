// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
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
    }
}
