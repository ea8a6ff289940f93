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
        /// <summary>One parameter per value (@Key0, @Key1, ...), added to the collection; returns their names.</summary>
        public static string[] CreateParameters(int count, IEnumerable<int> values, DBParameterCollection parameters)
        {
            return CreateParameters("@Key", count, values, parameters);
        }

        /// <summary>One parameter per value (prefix0, prefix1, ...), added to the collection; returns their names.</summary>
        public static string[] CreateParameters(string prefix, int count, IEnumerable<int> values, DBParameterCollection parameters)
        {
            var names = new List<string>();
            foreach (var value in values ?? Enumerable.Empty<int>())
            {
                string name = prefix + names.Count;
                parameters.Add(new DBParameter(name, value));
                names.Add(name);
            }
            if (names.Count == 0)
                names.Add("NULL");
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
