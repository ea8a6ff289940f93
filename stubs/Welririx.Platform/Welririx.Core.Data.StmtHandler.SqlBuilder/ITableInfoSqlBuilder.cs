// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>Called after a builder has run its rows.</summary>
    public delegate void SqlBuilderExecutionHandler(object source, SqlBuilderExecutionResultArgs args);

    /// <summary>
    /// A builder of one statement for one table, run once for each row: AssociateWith starts a
    /// row for an object, SetValueFor sets its columns.
    /// </summary>
    public interface ITableInfoSqlBuilder
    {
        string Schema { get; }
        string Table { get; }
        event SqlBuilderExecutionHandler AfterExecution;
        ITableInfoSqlBuilder AssociateWith(object associatedObject);
        ITableInfoSqlBuilder SetValueFor(string column, object value, Type type);
        ITableInfoSqlBuilder SetValueFor(Welririx.Core.Schema.BusinessAttribute attribute, object value, Type type);
        ITableInfoSqlBuilder SetLiteralValueFor(string column, string sqlExpression);
        void SetPkBindDelegate(Action<object, object> bind);
        Result Execute(out int rowsAffected);
    }
}
