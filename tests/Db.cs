/*
 * Gives tests one shared database handle: Exec runs a statement, while Decimal and Text run a
 * query and convert its scalar result. Test parallelization is switched off so tests touching this
 * database run one at a time.
 */
using System;
using Host;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The project's database (started by db/start) for seeding rows and reading them back.</summary>
    public static class Db
    {
        /// <summary>
        /// Built once from the connection settings and reused by every helper.
        /// </summary>
        private static readonly CDBProvider Provider = new CDBProvider(ConnectionSettings.ConnectionString);

        public static IAccessUser User()
        {
            return Program.CreateUser();
        }

        public static void Exec(string sql)
        {
            Provider.Execute(sql, null);
        }

        public static decimal Decimal(string sql)
        {
            // A null scalar converts to 0 here.
            return Convert.ToDecimal(Provider.Scalar(sql, null));
        }

        public static string Text(string sql)
        {
            return Convert.ToString(Provider.Scalar(sql, null));
        }
    }
}
