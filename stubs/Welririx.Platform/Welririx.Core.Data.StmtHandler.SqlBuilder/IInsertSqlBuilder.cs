// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>An insert builder.</summary>
    public interface IInsertSqlBuilder : ITableInfoSqlBuilder
    {
        /// <summary>Whether generated keys are handed to the key-bind delegate.</summary>
        bool BindIdentity { get; set; }

        TableInfo TableInfo { get; }
        Result Execute(bool stopOnFailure, out int rowsAffected);
    }
}
