// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>An insert builder made directly for a schema and table.</summary>
    public interface IInsertSqlBuilder : ITableInfoSqlBuilder
    {
        TableInfo TableInfo { get; }
        Result Execute(bool stopOnFailure, out int rowsAffected);
    }
}
