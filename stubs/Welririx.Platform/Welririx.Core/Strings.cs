// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Welririx.Core
{
    /// <summary>The server's resource strings; a key without a resource keeps the caller's text as the format.</summary>
    public class Strings
    {
        private static readonly Dictionary<string, string> Resources = new Dictionary<string, string>
        {
            { "Welririx.Resources/DelinquencyCreditHistoryComments", "Account [{0}] was assessed points from the {1} process from milestone [{2}]." }
        };

        public Result LoadStringFromResourceFile(ref string text, string key, string resourceSet, params object[] args)
        {
            string format;
            if (!Resources.TryGetValue(resourceSet + "/" + key, out format))
                format = text;
            try
            {
                text = string.Format(CultureInfo.InvariantCulture, format, args ?? new object[0]);
                return Result.Success;
            }
            catch (FormatException e)
            {
                return new Result(this, 1, ResultSeverity.Error, "Resource " + key, e);
            }
        }
    }
}
