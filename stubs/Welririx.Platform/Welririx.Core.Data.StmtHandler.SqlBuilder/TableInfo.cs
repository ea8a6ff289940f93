// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>The table of a builder and the rows it holds.</summary>
    public class TableInfo
    {
        public TableInfo(string schema, string table, string keyColumn)
        {
            Schema = schema;
            Table = table;
            KeyColumn = keyColumn;
            Data = new List<SqlBuilderRow>();
        }

        public string Schema { get; private set; }
        public string Table { get; private set; }

        /// <summary>The key column, filled from the sequence BILLING.ZEQ_&lt;TABLE&gt; on insert; null for none.</summary>
        public string KeyColumn { get; private set; }

        public List<SqlBuilderRow> Data { get; private set; }
    }
}
