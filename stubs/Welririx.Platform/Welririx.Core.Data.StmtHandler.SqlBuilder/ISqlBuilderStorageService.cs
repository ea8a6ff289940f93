// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>Keeps the builders of a unit of work, one insert and one update builder a component type.</summary>
    public interface ISqlBuilderStorageService
    {
        IEnumerable<ITableInfoSqlBuilder> GetAll();
        void Remove(ITableInfoSqlBuilder[] builders);
        InsertSqlBuilder GetCreateBuilderFor<T>();
        InsertSqlBuilder CreateInsertBuilderFor<T>();
        UpdateSqlBuilder GetUpdateBuilderFor<T>();
        UpdateSqlBuilder CreateUpdateBuilderFor<T>();
    }
}
