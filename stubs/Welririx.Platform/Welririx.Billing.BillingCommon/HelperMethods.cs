// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>Small helpers the batch processes share.</summary>
    public static class HelperMethods
    {
        /// <summary>One parameter a key (@Key0, @Key1, ...), added to target; returns their names for an IN list.</summary>
        public static string[] CreateParameters(int commitNumber, IEnumerable<int> keys, DBParameterCollection target)
        {
            var names = new List<string>();
            foreach (var key in keys)
            {
                string name = "@Key" + names.Count;
                target.Add(new DBParameter(name, key, DbType.Int32));
                names.Add(name);
            }
            return names.ToArray();
        }

        /// <summary>The distinct values of one column, as a table of that one column.</summary>
        public static DataTable SelectDistinct(string tableName, DataTable source, string column)
        {
            var table = source.DefaultView.ToTable(true, column);
            table.TableName = tableName;
            return table;
        }

        /// <summary>The batch flags for components a batch process creates: no permission, validation or active checks.</summary>
        public static ComponentBatchFlags AdjustBatchFlagOptions()
        {
            return ComponentBatchFlags.SkipGetComponentPermission | ComponentBatchFlags.SkipValidation | ComponentBatchFlags.DoNotCheckIsActive;
        }
    }
}
