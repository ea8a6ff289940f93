// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Core.Business
{
    /// <summary>
    /// The values that stand for "not set" in component properties. The numeric defaults are 0
    /// (callers count up from them and compare amounts with them); the date default is stored as
    /// NULL. The int, decimal and date defaults are fields, as callers pass them by reference.
    /// </summary>
    public static class NullDefault
    {
        public static int IntDefault = 0;
        public static long LongDefault { get { return 0; } }
        public static decimal DecimalDefault = 0m;
        public static double DoubleDefault { get { return 0; } }
        public static DateTime DateTimeDefault = DateTime.MinValue;
        public static string StringDefault { get { return string.Empty; } }
        public static bool BoolDefault { get { return false; } }

        /// <summary>The value to store for a property: DBNull for null and the date default; an enum as its number.</summary>
        public static object ToDb(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is DateTime t && t == DateTimeDefault) return DBNull.Value;
            if (value is Enum) return Convert.ToInt32(value);
            return value;
        }
    }
}
