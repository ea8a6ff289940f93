// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>
    /// Inserts one row a row object. Where the table has a key column and a sequence
    /// &lt;SCHEMA&gt;.ZEQ_&lt;TABLE&gt;, the key is taken from it in the insert itself (unless the row sets it);
    /// otherwise an AUTO_INCREMENT key is read back. The key is handed to the key-bind delegate.
    /// </summary>
    public class InsertSqlBuilder : TableInfoSqlBuilder, IInsertSqlBuilder
    {
        public InsertSqlBuilder(CDBProvider provider, TableInfo tableInfo)
            : base(provider, tableInfo)
        {
        }

        /// <summary>Whether a key is taken for each row and handed to the key-bind delegate.</summary>
        public bool BindIdentity { get; set; } = true;

        Result IInsertSqlBuilder.Execute(bool stopOnFailure, out int rowsAffected)
        {
            return ExecuteRows(stopOnFailure, out rowsAffected);
        }

        protected override int ExecuteRow(CDBProvider provider, SqlBuilderRow row, out object key)
        {
            key = null;
            var columns = row.Values.ToList();
            bool generateKey = BindIdentity && TableInfo.KeyColumn != null && HasSequence(provider, Schema, "ZEQ_" + Table)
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
            {
                long id = 0;
                int count = provider.Run(sql.ToString(), parameters, command => { int n = command.ExecuteNonQuery(); id = command.LastInsertedId; return n; });
                if (BindIdentity && id > 0)
                    key = id;
                return count;
            }
            // The insert and the read of the key it took run as one command, in one session.
            sql.Append("; SELECT " + sequence + ".CURRVAL FROM DUAL");
            key = provider.Scalar(sql.ToString(), parameters);
            return 1;
        }
    
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> Sequences = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();

        private static bool HasSequence(CDBProvider provider, string schema, string name)
        {
            return Sequences.GetOrAdd(schema + "." + name, _ => Converter.CastToInt(provider.Scalar(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = @Schema AND TABLE_NAME = @Name AND TABLE_TYPE = 'SEQUENCE'",
                new[] { new DBParameter("Schema", schema.ToLowerInvariant()), new DBParameter("Name", name.ToLowerInvariant()) })) > 0);
        }
    }
}
