// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core.Schema;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>The column values of the row being built, or the conditions of its where clause.</summary>
    public interface ISqlBuilderValues
    {
        ISqlBuilderValues SetValueFor(string column, object value, Type type);

        /// <summary>
        /// As a where condition: column = value, joined to the conditions before it with AND, or,
        /// with andWithPrevious false, with OR (repeated calls for a key column select several rows).
        /// </summary>
        ISqlBuilderValues SetValueFor(string column, object value, Type type, bool andWithPrevious);

        ISqlBuilderValues SetValueFor(BusinessAttribute attribute, object value, Type type);
    }
}
