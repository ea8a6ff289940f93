// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Billing
{
    /// <summary>Enum values from stored text.</summary>
    public static class EnumerationUtil
    {
        /// <summary>The enum value of a name, or of a one-character code.</summary>
        public static T GetValue<T>(string value) where T : struct
        {
            T result;
            if (Enum.TryParse(value, true, out result))
                return result;
            if (value != null && value.Length == 1)
                return (T)Enum.ToObject(typeof(T), (int)value[0]);
            return default(T);
        }
    }
}
