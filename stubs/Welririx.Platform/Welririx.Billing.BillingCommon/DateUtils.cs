// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>Business-day arithmetic: Saturdays and Sundays are not business days.</summary>
    public static class DateUtils
    {
        /// <summary>
        /// Fills dates with count business days, starting offset business days from the date
        /// (offset 0: the date itself when it is one). A valid-day search looks at the date itself first.
        /// </summary>
        public static Result GetBusinessDays(ref DateTime[] dates, DateTime from, int offset, int count, bool validDaySearch, IAccessUser user)
        {
            if (count <= 0)
                return new Result(null, 1, ResultSeverity.Error, "No business days asked for");
            if (dates == null || dates.Length < count)
                dates = new DateTime[count];
            DateTime day = from;
            int step = offset < 0 ? -1 : 1;
            for (int moved = 0; moved < Math.Abs(offset); )
            {
                day = day.AddDays(step);
                if (IsBusinessDay(day)) moved++;
            }
            while (!IsBusinessDay(day))
                day = day.AddDays(step);
            for (int i = 0; i < count; i++)
            {
                dates[i] = day;
                do { day = day.AddDays(1); } while (!IsBusinessDay(day));
            }
            return Result.Success;
        }

        private static bool IsBusinessDay(DateTime day)
        {
            return day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday;
        }
    }
}
