// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>An update builder: each row updates what its where conditions select.</summary>
    public interface IUpdateSqlBuilder : ITableInfoSqlBuilder
    {
        WhereBuilder Where { get; }
    }
}
