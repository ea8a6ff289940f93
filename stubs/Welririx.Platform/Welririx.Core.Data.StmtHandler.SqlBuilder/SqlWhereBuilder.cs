// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>The WHERE conditions of the update builder's current row.</summary>
    public class SqlWhereBuilder
    {
        private readonly TableInfoSqlBuilder _builder;

        internal SqlWhereBuilder(TableInfoSqlBuilder builder)
        {
            _builder = builder;
        }

        /// <summary>
        /// Adds column = value. With andWithPrevious false it is joined to the conditions before it
        /// with OR, so repeated calls for a key column select several rows; with true, with AND.
        /// </summary>
        public SqlWhereBuilder SetValueFor(string column, object value, Type type, bool andWithPrevious)
        {
            _builder.Current.Where.Add(new TableInfoSqlBuilder.Condition(column, TableInfoSqlBuilder.Convert(value, type), andWithPrevious));
            return this;
        }
    }
}
