// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>
    /// The builders of a unit of work. A business interface names its table: IBill is
    /// BILLING.BILL (key BILLKEY), ILineItemRate is BILLING.LINEITEMRATE, and so on; the rate
    /// engine's ICalculationTable and ICalculationDetail live in RESOURCES_RATETABLE.
    /// </summary>
    public class SqlBuilderStorageService : ISqlBuilderStorageService
    {
        private static readonly Dictionary<string, string> Schemas = new Dictionary<string, string>
        {
            { "ICalculationTable", "RESOURCES_RATETABLE" },
            { "ICalculationDetail", "RESOURCES_RATETABLE" }
        };

        private readonly object _sync = new object();
        private readonly List<KeyValuePair<string, SqlBuilder>> _builders = new List<KeyValuePair<string, SqlBuilder>>();
        private readonly CDBProvider _provider;

        public SqlBuilderStorageService(CDBProvider provider)
        {
            _provider = provider;
        }

        public static TableInfo TableFor(Type type)
        {
            string name = type.Name.StartsWith("I") ? type.Name.Substring(1) : type.Name;
            string schema;
            if (!Schemas.TryGetValue(type.Name, out schema))
                schema = "BILLING";
            string table = name.ToUpperInvariant();
            return new TableInfo(schema, table, table + "KEY");
        }

        private static string Key(Type type, string kind, string key)
        {
            return type.FullName + "|" + kind + "|" + (key ?? "");
        }

        private T Get<T>(string key) where T : SqlBuilder
        {
            lock (_sync)
                return _builders.Where(b => b.Key == key && !b.Value.IsExecuted).Select(b => b.Value).OfType<T>().LastOrDefault();
        }

        private T Add<T>(string key, T builder) where T : SqlBuilder
        {
            lock (_sync)
                _builders.Add(new KeyValuePair<string, SqlBuilder>(key, builder));
            return builder;
        }

        public ITableInfoSqlBuilder GetCreateBuilderFor<T>()
        {
            return Get<InsertSqlBuilder>(Key(typeof(T), "insert", null));
        }

        public ITableInfoSqlBuilder CreateInsertBuilderFor<T>()
        {
            return Add(Key(typeof(T), "insert", null), new InsertSqlBuilder(_provider, TableFor(typeof(T))));
        }

        public UpdateSqlBuilder GetUpdateBuilderFor<T>()
        {
            return GetUpdateBuilderFor<T>(null);
        }

        public UpdateSqlBuilder GetUpdateBuilderFor<T>(string key)
        {
            return Get<UpdateSqlBuilder>(Key(typeof(T), "update", key));
        }

        public UpdateSqlBuilder CreateUpdateBuilderFor<T>()
        {
            return CreateUpdateBuilderFor<T>(null);
        }

        public UpdateSqlBuilder CreateUpdateBuilderFor<T>(string key)
        {
            return Add(Key(typeof(T), "update", key), new UpdateSqlBuilder(_provider, TableFor(typeof(T))));
        }

        public IEnumerable<ITableInfoSqlBuilder> GetAll()
        {
            lock (_sync)
                return _builders.Select(b => (ITableInfoSqlBuilder)b.Value).ToList();
        }

        public void Remove(IEnumerable<ITableInfoSqlBuilder> builders)
        {
            var gone = new HashSet<ITableInfoSqlBuilder>(builders);
            lock (_sync)
                _builders.RemoveAll(b => gone.Contains(b.Value));
        }
    }
}
