// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>Inserts one row for each component associated with it.</summary>
    public interface IInsertSqlBuilder : ITableInfoSqlBuilder
    {
        /// <summary>Whether generated keys are read back into the components; this stand-in never does (the only caller sets false).</summary>
        bool BindIdentity { get; set; }
    }
}
