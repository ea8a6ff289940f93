// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>
    /// The builders of a unit of work on one provider (tables as TableInfoSqlBuilder names them).
    /// A builder that has executed is no longer handed out, so rows queued while builders run go
    /// to new ones.
    /// </summary>
    public class SqlBuilderStorageService : ISqlBuilderStorageService
    {
        private readonly CDBProvider _provider;
        private readonly List<TableInfoSqlBuilder> _builders = new List<TableInfoSqlBuilder>();

        public SqlBuilderStorageService(CDBProvider provider)
        {
            _provider = provider;
        }

        public IEnumerable<ITableInfoSqlBuilder> GetAll()
        {
            lock (_builders) return _builders.ToList();
        }

        public void Remove(ITableInfoSqlBuilder[] builders)
        {
            lock (_builders) _builders.RemoveAll(b => builders.Contains(b));
        }

        public InsertSqlBuilder GetCreateBuilderFor<T>()
        {
            return (InsertSqlBuilder)Find(typeof(T), false);
        }

        public InsertSqlBuilder CreateInsertBuilderFor<T>()
        {
            return (InsertSqlBuilder)Add(new InsertSqlBuilder(_provider, typeof(T)));
        }

        public UpdateSqlBuilder GetUpdateBuilderFor<T>()
        {
            return (UpdateSqlBuilder)Find(typeof(T), true);
        }

        public UpdateSqlBuilder CreateUpdateBuilderFor<T>()
        {
            return (UpdateSqlBuilder)Add(new UpdateSqlBuilder(_provider, typeof(T)));
        }

        private TableInfoSqlBuilder Find(Type component, bool isUpdate)
        {
            lock (_builders) return _builders.FirstOrDefault(b => b.Component == component && b.IsUpdate == isUpdate && !b.HasExecuted);
        }

        private TableInfoSqlBuilder Add(TableInfoSqlBuilder builder)
        {
            lock (_builders) _builders.Add(builder);
            return builder;
        }
    }
}
