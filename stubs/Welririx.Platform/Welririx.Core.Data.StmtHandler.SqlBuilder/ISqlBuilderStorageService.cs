// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>Keeps the builders of a unit of work, by the business type (table) they write.</summary>
    public interface ISqlBuilderStorageService
    {
        ITableInfoSqlBuilder GetCreateBuilderFor<T>();
        ITableInfoSqlBuilder CreateInsertBuilderFor<T>();
        UpdateSqlBuilder GetUpdateBuilderFor<T>();
        UpdateSqlBuilder GetUpdateBuilderFor<T>(string key);
        UpdateSqlBuilder CreateUpdateBuilderFor<T>();
        UpdateSqlBuilder CreateUpdateBuilderFor<T>(string key);
        IEnumerable<ITableInfoSqlBuilder> GetAll();
        void Remove(IEnumerable<ITableInfoSqlBuilder> builders);
    }
}
