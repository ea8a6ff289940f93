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
        private readonly List<KeyValuePair<string, TableInfoSqlBuilder>> _builders = new List<KeyValuePair<string, TableInfoSqlBuilder>>();
        private readonly CDBProvider _provider;

        public SqlBuilderStorageService(CDBProvider provider)
        {
            _provider = provider;
        }

        /// <summary>The table of a business type: the one its BusinessTable attribute names (no generated key), else by its name.</summary>
        public static TableInfo TableFor(Type type)
        {
            var named = Welririx.Core.Schema.BusinessSchema.TableOf(type);
            if (named != null)
                return new TableInfo(named.Substring(0, named.IndexOf('.')), named.Substring(named.IndexOf('.') + 1), null);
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

        private T Get<T>(string key) where T : TableInfoSqlBuilder
        {
            lock (_sync)
                return _builders.Where(b => b.Key == key && !b.Value.IsExecuted).Select(b => b.Value).OfType<T>().LastOrDefault();
        }

        private T Add<T>(string key, T builder) where T : TableInfoSqlBuilder
        {
            lock (_sync)
                _builders.Add(new KeyValuePair<string, TableInfoSqlBuilder>(key, builder));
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
