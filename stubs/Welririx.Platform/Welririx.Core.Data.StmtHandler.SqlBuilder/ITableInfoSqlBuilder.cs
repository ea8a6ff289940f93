// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>
    /// Collects rows for one table, each associated with an object, and writes them in one
    /// Execute: inserts, or updates whose key goes in Where. AfterExecution then tells which
    /// objects' rows were written and which failed.
    /// </summary>
    public interface ITableInfoSqlBuilder
    {
        string Schema { get; }
        string Table { get; }
        ISqlBuilderValues Where { get; }
        event EventHandler<SqlBuilderExecutedEventArgs> AfterExecution;
        ISqlBuilderValues AssociateWith(object associatedObject);
        void SetPkBindDelegate(Action<object, object> pkBind);
        Result Execute(out int recordsAffected);
    }
}
