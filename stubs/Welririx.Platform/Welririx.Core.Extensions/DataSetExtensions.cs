// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System.Data;

namespace Welririx.Core.Extensions
{
    public static class DataSetExtensions
    {
        /// <summary>True when the first table has a row.</summary>
        public static bool HasRows(this DataSet dataSet)
        {
            return dataSet != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0;
        }
    }
}
