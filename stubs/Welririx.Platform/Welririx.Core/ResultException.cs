// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Core
{
    /// <summary>Thrown by Result.Assert for a failed result.</summary>
    public class ResultException : Exception
    {
        public ResultException(Result result)
            : base(result == null ? "Failed" : result.ToString(), result == null ? null : result.Exception)
        {
            Result = result;
        }

        public Result Result { get; private set; }
    }
}
