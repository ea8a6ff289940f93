// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Core.Security;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>Helpers of the billing components.</summary>
    public static class HelperMethods
    {
        /// <summary>
        /// NVL(expression, @parameter) (ISNULL on SQL Server), with the parameter that carries the
        /// default value.
        /// </summary>
        public static string GetNullFunc(PlatformVendor vendor, string expression, object defaultValue, string parameterName, out DBParameter parameter)
        {
            parameter = new DBParameter(parameterName, defaultValue);
            string function = vendor == PlatformVendor.SqlServer ? "ISNULL" : "NVL";
            return function + "(" + expression + ", " + parameterName + ")";
        }

        public static bool IsFeatureSwitchActivated(BillingFeatureSwitches featureSwitch)
        {
            return ServerApplication.NewComponent<IFeatureSwitchesCollection>(UserSecurityService.CurrentUser).IsActivated(featureSwitch);
        }

        /// <summary>The date of a column value; the default date for none.</summary>
        public static DateTime ParseDateTimeValue(object value)
        {
            if (value == null || value == DBNull.Value)
                return NullDefault.DateTimeDefault;
            if (value is DateTime)
                return (DateTime)value;
            DateTime parsed;
            return DateTime.TryParse(Convert.ToString(value), out parsed) ? parsed : NullDefault.DateTimeDefault;
        }

        /// <summary>A table of the distinct values of one column.</summary>
        public static DataTable SelectDistinct(string tableName, DataTable source, string column)
        {
            return new DataView(source).ToTable(tableName, true, column);
        }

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
                // A query that pages the same accounts twice binds the keys once.
                if (parameters.Contains(name) == null)
                    parameters.Add(new DBParameter(name, value));
                names.Add(name);
            }
            if (names.Count == 0)
                names.Add("NULL");
            return names.ToArray();
        }


        /// <summary>The batch flags for components a batch process creates: no permission, validation or active checks.</summary>
        public static ComponentBatchFlags AdjustBatchFlagOptions()
        {
            return ComponentBatchFlags.SkipGetComponentPermission | ComponentBatchFlags.SkipValidation | ComponentBatchFlags.DoNotCheckIsActive;
        }
    }
}
