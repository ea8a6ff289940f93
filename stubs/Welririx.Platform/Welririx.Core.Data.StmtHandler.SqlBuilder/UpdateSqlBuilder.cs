// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    public class UpdateSqlBuilder : TableInfoSqlBuilder, IUpdateSqlBuilder
    {
        public UpdateSqlBuilder(CDBProvider provider, Type component)
            : base(provider, component)
        {
        }

        internal override bool IsUpdate { get { return true; } }

        public ITableInfoSqlBuilder SetLiteralValueFor(string column, string literal)
        {
            Current.Set(column, new Literal(literal));
            return this;
        }

        /// <summary>A row without a where condition is refused: it would update the whole table.</summary>
        internal override string Render(Row row, List<DBParameter> parameters)
        {
            if (row.Where.Count == 0)
                throw new InvalidOperationException("An update of " + Schema + "." + Table + " has no WHERE condition");
            var set = row.Values.Select(v => v.Column + " = " + (v.Value is Literal ? ((Literal)v.Value).Sql : Parameter(parameters, v.Value)));
            var where = new StringBuilder();
            foreach (var condition in row.Where)
            {
                if (where.Length > 0)
                    where.Append(condition.AndWithPrevious ? " AND " : " OR ");
                where.Append(condition.Column).Append(" = ").Append(Parameter(parameters, condition.Value));
            }
            return "UPDATE " + Schema + "." + Table + " SET " + string.Join(", ", set) + " WHERE " + where;
        }
    }
}
