// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>The column values of the row being built (or of its where clause).</summary>
    public interface ISqlBuilderValues
    {
        ISqlBuilderValues SetValueFor(string column, object value, Type type);
        ISqlBuilderValues SetValueFor(string column, object value, Type type, bool annotate);
    }
}
