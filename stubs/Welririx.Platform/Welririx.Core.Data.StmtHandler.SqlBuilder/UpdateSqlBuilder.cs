// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>Updates, for each row object, the columns set on it where its WHERE columns match (several values of one column: any of them).</summary>
    public class UpdateSqlBuilder : TableInfoSqlBuilder, IUpdateSqlBuilder
    {
        public UpdateSqlBuilder(CDBProvider provider, TableInfo tableInfo)
            : base(provider, tableInfo)
        {
            Where = new WhereBuilder(this);
        }

        public WhereBuilder Where { get; private set; }

        public new UpdateSqlBuilder AssociateWith(object associatedObject)
        {
            base.AssociateWith(associatedObject);
            return this;
        }

        public new UpdateSqlBuilder SetValueFor(string column, object value, System.Type type)
        {
            base.SetValueFor(column, value, type);
            return this;
        }

        protected override int ExecuteRow(CDBProvider provider, SqlBuilderRow row, out object key)
        {
            key = null;
            if (row.Values.Count == 0)
                return 0;
            var parameters = new List<DBParameter>();
            var sql = new StringBuilder("UPDATE " + Schema + "." + Table + " SET ");
            for (int i = 0; i < row.Values.Count; i++)
            {
                if (i > 0) sql.Append(", ");
                sql.Append(row.Values[i].Column).Append(" = ");
                AddParameter(parameters, row.Values[i], "v" + i + "_", sql);
            }
            // Conditions on one column select any of their values; those on different columns all apply.
            var columns = row.Where.Select(w => w.Column.ToUpperInvariant()).Distinct().ToList();
            for (int c = 0; c < columns.Count; c++)
            {
                sql.Append(c == 0 ? " WHERE (" : " AND (");
                var values = row.Where.Where(w => w.Column.ToUpperInvariant() == columns[c]).ToList();
                for (int i = 0; i < values.Count; i++)
                {
                    sql.Append(i == 0 ? "" : " OR ").Append(values[i].Column).Append(" = ");
                    AddParameter(parameters, values[i], "w" + c + "_" + i + "_", sql);
                }
                sql.Append(")");
            }
            return provider.Execute(sql.ToString(), parameters);
        }
    }
}
