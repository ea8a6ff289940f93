// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;

namespace Welririx.Util.DataAccess.BillingCommon
{
    /// <summary>The Converter's casts as extension methods (CastToInt is one of Converter's own).</summary>
    public static class ConversionExtensions
    {
        public static double CastToDouble(this object value)
        {
            return Converter.CastToDouble(value);
        }

        public static string CastToString(this object value)
        {
            return Converter.CastToString(value);
        }
    }
}
