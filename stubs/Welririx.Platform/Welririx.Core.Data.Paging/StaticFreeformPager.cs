// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Data;
using System.Linq;

namespace Welririx.Core.Data.Paging
{
    /// <summary>
    /// Pages through the rows of a query by key: each page takes the rows whose key is above the
    /// last key of the page before (the query's WHERE compares with @p_PrimaryKey and its ORDER BY
    /// sorts by the key), MaxRecords at a time (0 = all).
    /// </summary>
    public class StaticFreeformPager
    {
        // The first page starts below every key (the smallest long that is not the null default).
        private static readonly object BelowEveryKey = long.MinValue + 1;

        private readonly CDBProvider _provider;
        private readonly string _sql;
        private object _lastKey = BelowEveryKey;

        internal StaticFreeformPager(CDBProvider provider, string select, string from, string where, string orderBy)
        {
            _provider = provider;
            _sql = select.Trim() + " " + from.Trim() + " WHERE " + where + " " + orderBy;
            Params = new DBParameterCollection();
            DataTable = new DataTable();
        }

        public DBParameterCollection Params { get; private set; }

        public string PrimaryKeyParameterName { get { return "@p_PrimaryKey"; } }

        public int MaxRecords { get; set; }

        /// <summary>The column of the rows that holds their key.</summary>
        public string ResultPrimaryKeyColumn { get; set; }

        /// <summary>The rows of the current page.</summary>
        public DataTable DataTable { get; private set; }

        /// <summary>Loads the next page into DataTable; false when no rows follow it.</summary>
        public bool PageNext()
        {
            var key = Params.FirstOrDefault(p => p.Name == PrimaryKeyParameterName);
            if (key == null)
                Params.Add(key = new DBParameter(PrimaryKeyParameterName, DbType.Int64));
            key.Value = _lastKey;

            var table = _provider.Query(_sql + (MaxRecords > 0 ? " LIMIT " + (MaxRecords + 1) : ""), Params);
            bool more = MaxRecords > 0 && table.Rows.Count > MaxRecords;
            if (more)
                table.Rows.RemoveAt(MaxRecords);
            if (table.Rows.Count > 0)
                _lastKey = table.Rows[table.Rows.Count - 1][ResultPrimaryKeyColumn];
            DataTable = table;
            return more;
        }
    }
}
