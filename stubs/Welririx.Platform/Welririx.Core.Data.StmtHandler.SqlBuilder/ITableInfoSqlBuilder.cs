// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>
    /// Collects rows for one table, each associated with an object (AssociateWith starts a row,
    /// SetValueFor gives it its values, Where its conditions for an update), and writes them with
    /// one statement a row. AfterExecution then tells which objects' rows were written and which failed.
    /// </summary>
    public interface ITableInfoSqlBuilder
    {
        string Schema { get; }
        string Table { get; }
        ISqlBuilderValues Where { get; }
        event EventHandler<SqlBuilderExecutionResultArgs> AfterExecution;
        ISqlBuilderValues AssociateWith(object associatedObject);
        void SetPkBindDelegate(Action<object, object> pkBind);
        Result Execute(out int recordsAffected);
    }
}
