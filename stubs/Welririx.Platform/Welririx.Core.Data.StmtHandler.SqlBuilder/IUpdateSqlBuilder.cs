// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>Updates the rows that the where conditions of each row select.</summary>
    public interface IUpdateSqlBuilder : ITableInfoSqlBuilder
    {
        /// <summary>Sets the column to an SQL expression, written as given.</summary>
        ITableInfoSqlBuilder SetLiteralValueFor(string column, string literal);
    }
}
