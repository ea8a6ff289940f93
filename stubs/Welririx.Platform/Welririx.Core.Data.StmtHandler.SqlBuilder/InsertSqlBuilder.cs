// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    public class InsertSqlBuilder : TableInfoSqlBuilder, IInsertSqlBuilder
    {
        public InsertSqlBuilder(CDBProvider provider, Type component)
            : base(provider, component)
        {
            BindIdentity = true;
        }

        public bool BindIdentity { get; set; }

        internal override bool IsUpdate { get { return false; } }

        internal override string Render(Row row, List<DBParameter> parameters)
        {
            var values = row.Values.Select(v => Parameter(parameters, v.Value)).ToList();
            return "INSERT INTO " + Schema + "." + Table + " (" + string.Join(", ", row.Values.Select(v => v.Column)) + ") VALUES (" + string.Join(", ", values) + ")";
        }
    }
}
