// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>Creates a provider's builders for the table of a component (see TableInfoSqlBuilder.TableOf).</summary>
    public class SqlBuilderFactory
    {
        private readonly CDBProvider _provider;

        internal SqlBuilderFactory(CDBProvider provider)
        {
            _provider = provider;
        }

        public IInsertSqlBuilder CreateInsertBuilder<T>()
        {
            return new InsertSqlBuilder(_provider, typeof(T));
        }

        public IUpdateSqlBuilder CreateUpdateBuilder<T>()
        {
            return new UpdateSqlBuilder(_provider, typeof(T));
        }
    }
}
