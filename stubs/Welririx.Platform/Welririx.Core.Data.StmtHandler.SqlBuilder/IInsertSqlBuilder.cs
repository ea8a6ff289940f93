// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>Inserts one row for each object associated with it.</summary>
    public interface IInsertSqlBuilder : ITableInfoSqlBuilder
    {
        /// <summary>Whether generated keys are handed to the pk-bind delegate.</summary>
        bool BindIdentity { get; set; }
    }
}
