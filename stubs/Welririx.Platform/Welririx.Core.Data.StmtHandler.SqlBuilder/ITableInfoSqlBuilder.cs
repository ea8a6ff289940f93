// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core.Schema;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>
    /// A builder of the statements that write one table's rows: AssociateWith starts the row of a
    /// component, SetValueFor gives that row's columns their values.
    /// </summary>
    public interface ITableInfoSqlBuilder
    {
        /// <summary>Raised after each execution, with the rows that failed.</summary>
        event EventHandler<SqlBuilderExecutionResultArgs> AfterExecution;

        ITableInfoSqlBuilder AssociateWith(object component);
        ITableInfoSqlBuilder SetValueFor(BusinessAttribute attribute, object value, Type type);
    }
}
