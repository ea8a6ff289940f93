// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Core.Business
{
    /// <summary>The values that stand for "not set" in component properties (stored as NULL).</summary>
    public static class NullDefault
    {
        public static int IntDefault { get { return 0; } }
        public static long LongDefault { get { return 0; } }
        public static decimal DecimalDefault { get { return 0; } }
        public static double DoubleDefault { get { return 0; } }

        /// <summary>A field, because the code hands it on by reference.</summary>
        public static DateTime DateTimeDefault = DateTime.MinValue;
        public static string StringDefault { get { return string.Empty; } }
        public static bool BoolDefault { get { return false; } }

        /// <summary>The value to store for a property: DBNull for a null default.</summary>
        public static object ToDb(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is DateTime t && t == DateTimeDefault) return DBNull.Value;
            if (value is Enum) return Convert.ToInt32(value);
            return value;
        }
    }
}
