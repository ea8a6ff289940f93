// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using System.Linq;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    public class InsertSqlBuilder : TableInfoSqlBuilder, IInsertSqlBuilder
    {
        internal InsertSqlBuilder(CDBProvider provider, string table)
            : base(provider, table)
        {
        }

        public bool BindIdentity { get; set; }

        internal override string Render(Row row, List<DBParameter> parameters)
        {
            var values = row.Values.Select(v => Parameter(parameters, v.Value)).ToList();
            return "INSERT INTO " + Table + " (" + string.Join(", ", row.Values.Keys) + ") VALUES (" + string.Join(", ", values) + ")";
        }
    }
}
