// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>The WHERE columns of the current row of an update builder.</summary>
    public class WhereBuilder
    {
        private readonly TableInfoSqlBuilder _builder;

        public WhereBuilder(TableInfoSqlBuilder builder)
        {
            _builder = builder;
        }

        public ColumnValue SetColumn(ColumnArrayValue column)
        {
            var value = new ColumnValue(column.Column);
            _builder.CurrentRow.Where.Add(value);
            return value;
        }

        public WhereBuilder SetValueFor(string column, object value, Type type, bool isLiteral)
        {
            var columnValue = new ColumnValue(column);
            if (isLiteral) columnValue.Literal = Convert.ToString(value);
            else columnValue.Value = value;
            _builder.CurrentRow.Where.Add(columnValue);
            return this;
        }
    }
}
