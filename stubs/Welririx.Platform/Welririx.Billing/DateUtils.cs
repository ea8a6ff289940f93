// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;

namespace Welririx.Billing
{
    /// <summary>Date helpers.</summary>
    public static class DateUtils
    {
        /// <summary>True when the date lies between the two dates, both included.</summary>
        public static bool IsDateBetween(DateTime date, DateTime from, DateTime to)
        {
            return date >= from && date <= to;
        }
    }
}
