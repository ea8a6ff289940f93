// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>
    /// The builders of a unit of work on one provider. A component interface names its table:
    /// IAccountActivity is BILLING.ACCOUNTACTIVITY, IAccountTransaction BILLING.ACCTTRAN. A builder
    /// that has executed is no longer handed out, so rows queued while builders run go to new ones.
    /// </summary>
    public class SqlBuilderStorageService : ISqlBuilderStorageService
    {
        private static readonly Dictionary<string, string> Tables = new Dictionary<string, string>
        {
            { "IAccountTransaction", "ACCTTRAN" }
        };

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

        public ITableInfoSqlBuilder GetCreateBuilderFor<T>()
        {
            return Find(typeof(T), false);
        }

        public ITableInfoSqlBuilder CreateInsertBuilderFor<T>()
        {
            return Add(typeof(T), false);
        }

        public ITableInfoSqlBuilder GetUpdateBuilderFor<T>()
        {
            return Find(typeof(T), true);
        }

        public ITableInfoSqlBuilder CreateUpdateBuilderFor<T>()
        {
            return Add(typeof(T), true);
        }

        private ITableInfoSqlBuilder Find(Type component, bool isUpdate)
        {
            lock (_builders) return _builders.FirstOrDefault(b => b.Component == component && b.IsUpdate == isUpdate && !b.HasExecuted);
        }

        private ITableInfoSqlBuilder Add(Type component, bool isUpdate)
        {
            string table;
            if (!Tables.TryGetValue(component.Name, out table))
                table = component.Name.Substring(1).ToUpperInvariant();
            var builder = new TableInfoSqlBuilder(_provider, component, "BILLING", table, isUpdate);
            lock (_builders) _builders.Add(builder);
            return builder;
        }
    }
}
