// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>
    /// Inserts one row a row object. Where the table has a key column, the key is taken from the
    /// sequence &lt;SCHEMA&gt;.ZEQ_&lt;TABLE&gt; in the insert itself (unless the row sets it) and handed to the key-bind delegate.
    /// </summary>
    public class InsertSqlBuilder : SqlBuilder, IInsertSqlBuilder
    {
        public InsertSqlBuilder(CDBProvider provider, TableInfo tableInfo)
            : base(provider, tableInfo)
        {
        }

        protected override int ExecuteRow(CDBProvider provider, SqlBuilderRow row, out object key)
        {
            key = null;
            var columns = row.Values.ToList();
            bool generateKey = TableInfo.KeyColumn != null
                && !columns.Any(c => string.Equals(c.Column, TableInfo.KeyColumn, System.StringComparison.OrdinalIgnoreCase));
            string sequence = Schema + ".ZEQ_" + Table;
            if (generateKey)
                columns.Insert(0, new ColumnValue(TableInfo.KeyColumn) { Literal = sequence + ".NEXTVAL" });
            var parameters = new List<DBParameter>();
            var sql = new StringBuilder("INSERT INTO " + Schema + "." + Table + " (" + string.Join(", ", columns.Select(c => c.Column)) + ") VALUES (");
            for (int i = 0; i < columns.Count; i++)
            {
                if (i > 0) sql.Append(", ");
                AddParameter(parameters, columns[i], "v" + i + "_", sql);
            }
            sql.Append(")");
            if (!generateKey)
                return provider.Execute(sql.ToString(), parameters);
            // The insert and the read of the key it took run as one command, in one session.
            sql.Append("; SELECT " + sequence + ".CURRVAL FROM DUAL");
            key = provider.Scalar(sql.ToString(), parameters);
            return 1;
        }
    }
}
