// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>A column named for a WHERE clause, its value set afterwards on the returned ColumnValue.</summary>
    public class ColumnArrayValue
    {
        public ColumnArrayValue(string column, Type type)
        {
            Column = column;
            Type = type;
        }

        public string Column { get; private set; }
        public Type Type { get; private set; }
    }
}
