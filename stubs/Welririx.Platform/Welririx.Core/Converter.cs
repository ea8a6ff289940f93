// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Globalization;

namespace Welririx.Core
{
    /// <summary>Conversions of database and loosely typed values; DBNull and null give the type's default.</summary>
    public static class Converter
    {
        private static bool IsNull(object value)
        {
            return value == null || value == DBNull.Value || (value is string s && s.Length == 0);
        }

        public static int CastToInt(this object value)
        {
            return IsNull(value) ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static int ConvertToInt32(this object value)
        {
            return CastToInt(value);
        }

        public static long CastToLong(object value)
        {
            return IsNull(value) ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public static long ConvertToInt64(object value)
        {
            return CastToLong(value);
        }

        public static double CastToDouble(object value)
        {
            return IsNull(value) ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        public static decimal ConvertToDecimal(object value)
        {
            return IsNull(value) ? 0 : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        public static string CastToString(object value)
        {
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static DateTime CastToDateTime(object value)
        {
            return IsNull(value) ? Business.NullDefault.DateTimeDefault : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Y, YES, T, TRUE and 1 are true.</summary>
        public static bool StringToBoolean(object value)
        {
            var text = CastToString(value).Trim().ToUpperInvariant();
            return text == "Y" || text == "YES" || text == "T" || text == "TRUE" || text == "1";
        }

        public static T ConvertToType<T>(object value)
        {
            return IsNull(value) ? default(T) : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public static string ResultToString(Result result)
        {
            return result == null ? string.Empty : result.ToString();
        }

        public static string ExceptionToString(Exception exception)
        {
            return exception == null ? string.Empty : exception.ToString();
        }
    }
}
