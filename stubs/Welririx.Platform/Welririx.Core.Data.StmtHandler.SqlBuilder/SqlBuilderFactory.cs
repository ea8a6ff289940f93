// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Schema;

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>Creates a provider's builders for the table of a component (see BusinessSchema).</summary>
    public class SqlBuilderFactory
    {
        private readonly CDBProvider _provider;

        internal SqlBuilderFactory(CDBProvider provider)
        {
            _provider = provider;
        }

        public IInsertSqlBuilder CreateInsertBuilder<T>()
        {
            return new InsertSqlBuilder(_provider, BusinessSchema.For(typeof(T)).Table);
        }

        public IUpdateSqlBuilder CreateUpdateBuilder<T>()
        {
            return new UpdateSqlBuilder(_provider, BusinessSchema.For(typeof(T)).Table);
        }
    }
}
