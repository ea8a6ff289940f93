// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Globalization;

namespace Welririx.Core
{
    /// <summary>
    /// The server's localised strings. The stand-in ships no resource files: the caller's text is
    /// kept as the format, filled with the arguments.
    /// </summary>
    public class Strings
    {
        public Result LoadStringFromResourceFile(ref string text, string key, string resourceSet, params object[] args)
        {
            try
            {
                text = string.Format(CultureInfo.InvariantCulture, text ?? string.Empty, args ?? new object[0]);
                return Result.Success;
            }
            catch (FormatException e)
            {
                return new Result(this, 1, ResultSeverity.Error, "Resource " + key, e);
            }
        }
    }
}
