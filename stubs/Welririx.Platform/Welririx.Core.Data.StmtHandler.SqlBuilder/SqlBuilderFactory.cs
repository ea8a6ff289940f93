// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>Makes builders for a schema and table on a provider (CDBProvider.SqlBuilder).</summary>
    public class SqlBuilderFactory
    {
        private readonly CDBProvider _provider;

        public SqlBuilderFactory(CDBProvider provider)
        {
            _provider = provider;
        }

        public IInsertSqlBuilder CreateInsertBuilder<T>()
        {
            return new InsertSqlBuilder(_provider, SqlBuilderStorageService.TableFor(typeof(T)));
        }

        public IUpdateSqlBuilder CreateUpdateBuilder<T>()
        {
            return new UpdateSqlBuilder(_provider, SqlBuilderStorageService.TableFor(typeof(T)));
        }

        public IInsertSqlBuilder CreateInsertBuilder(string schema, string table)
        {
            return new InsertSqlBuilder(_provider, new TableInfo(schema, table, table.ToUpperInvariant() + "KEY"));
        }
    }
}
