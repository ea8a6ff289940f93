// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Resources;

namespace Welririx.Platform.Components
{
    /// <summary>The fiscal year of a date: its accounting periods (RESOURCES.ACCOUNTINGPERIOD) and the first one's start.</summary>
    public class FiscalYear : Component, IFiscalYear
    {
        public FiscalYear(IAccessUser user) : base(user)
        {
        }

        /// <summary>The null default when no accounting period holds the date.</summary>
        public DateTime StartDate { get; private set; }

        public Result FiscalYearOfdate(DateTime date)
        {
            var start = Scalar("SELECT MIN(STARTDATE) FROM RESOURCES.ACCOUNTINGPERIOD WHERE FISCALYEAR = " +
                               "(SELECT MAX(FISCALYEAR) FROM RESOURCES.ACCOUNTINGPERIOD WHERE STARTDATE <= @Day AND ENDDATE >= @Day)", P("Day", date.Date));
            StartDate = start == null || start == DBNull.Value ? NullDefault.DateTimeDefault : Convert.ToDateTime(start);
            return Result.Success;
        }
    }
}
