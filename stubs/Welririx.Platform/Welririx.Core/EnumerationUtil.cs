// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Core
{
    public static class EnumerationUtil
    {
        /// <summary>The enum value of a name or of a number written as text (case ignored).</summary>
        public static T GetValue<T>(string value) where T : struct
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }
    }
}
