// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.IO;

namespace Welririx.Core.Data
{
    /// <summary>
    /// The connection setting: the environment variable WELRIRIX_DB, or else the unix socket of
    /// the private database under .db/ in the checkout (found from the working folder upwards).
    /// </summary>
    public static class ConnectionSettings
    {
        public static string ConnectionString
        {
            get
            {
                var setting = Environment.GetEnvironmentVariable("WELRIRIX_DB");
                if (!string.IsNullOrEmpty(setting))
                    return setting;
                foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                {
                    for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    {
                        if (File.Exists(Path.Combine(dir.FullName, "db", "schema.sql")))
                            return "Server=" + Path.Combine(dir.FullName, ".db", "mysqld.sock") + ";Protocol=Unix;User ID=root";
                    }
                }
                throw new InvalidOperationException("Set WELRIRIX_DB to the database's connection string");
            }
        }
    }
}
