// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    public class UpdateSqlBuilder : TableInfoSqlBuilder, IUpdateSqlBuilder
    {
        internal UpdateSqlBuilder(CDBProvider provider, string table)
            : base(provider, table)
        {
            Where = new SqlWhereBuilder(this);
        }

        public SqlWhereBuilder Where { get; private set; }

        public ITableInfoSqlBuilder SetLiteralValueFor(string column, string literal)
        {
            Current.Values[column] = new Literal(literal);
            return this;
        }

        /// <summary>A row without a WHERE condition is refused: it would update the whole table.</summary>
        internal override string Render(Row row, List<DBParameter> parameters)
        {
            if (row.Where.Count == 0)
                throw new InvalidOperationException("An update of " + Table + " has no WHERE condition");
            var set = row.Values.Select(v => v.Key + " = " + (v.Value is Literal ? ((Literal)v.Value).Sql : Parameter(parameters, v.Value)));
            var where = new StringBuilder();
            foreach (var condition in row.Where)
            {
                if (where.Length > 0)
                    where.Append(condition.AndWithPrevious ? " AND " : " OR ");
                where.Append(condition.Column).Append(" = ").Append(Parameter(parameters, condition.Value));
            }
            return "UPDATE " + Table + " SET " + string.Join(", ", set) + " WHERE " + where;
        }
    }
}
