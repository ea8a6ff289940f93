// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using System.Linq;

namespace Welririx.Core.Data
{
    /// <summary>
    /// Builds SELECT statements from operatives: the selected columns, FROM every table they and
    /// the conditions name (joined on the first table's key), and a WHERE clause that is always
    /// present, so callers can append "and ...".
    /// </summary>
    public class CStmtHandler
    {
        private static readonly CStmtHandler Instance = new CStmtHandler();

        public static CStmtHandler GetInstance()
        {
            return Instance;
        }

        public Result GenerateSQL(DBOperativeCollection select, DBOperativeCollection where, object orderBy, out string sql)
        {
            sql = null;
            if (select == null || select.Count == 0)
                return new Result(this, 1, ResultSeverity.Error, "Nothing to select");

            var operatives = select.Concat(where ?? new DBOperativeCollection()).ToList();
            var tables = new List<IDOperativeByCommonID>();
            foreach (var operative in operatives)
                if (!tables.Any(t => t.Alias == operative.Alias))
                    tables.Add(operative);

            var first = tables[0];
            var conditions = new List<string> { "1=1" };
            foreach (var other in tables.Skip(1))
                conditions.Add(other.Alias + "." + first.Entity.ToLowerInvariant() + "key = " + first.Alias + "." + first.Entity.ToLowerInvariant() + "key");
            if (where != null)
                conditions.AddRange(where.Where(w => w.IsCondition).Select(w => w.RenderCondition()));

            sql = "SELECT " + string.Join(", ", select.Select(s => s.Column))
                + " FROM " + string.Join(", ", tables.Select(t => t.Table + " " + t.Alias))
                + " WHERE " + string.Join(" AND ", conditions);
            return Result.Success;
        }
    }
}
