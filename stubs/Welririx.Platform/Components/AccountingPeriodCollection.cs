// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Resources;

namespace Welririx.Platform.Components
{
    public class AccountingPeriodCollection : Component, IAccountingPeriodCollection
    {
        public AccountingPeriodCollection(IAccessUser user) : base(user)
        {
        }

        public Result GetFiscalYearAndAccountPeriod(DateTime date, out int fiscalYear, out int accountingPeriod)
        {
            var row = QueryRow("SELECT FISCALYEAR, PERIOD FROM RESOURCES.ACCOUNTINGPERIOD WHERE STARTDATE <= @Day AND ENDDATE >= @Day ORDER BY STARTDATE DESC", P("Day", date.Date));
            fiscalYear = row == null ? 0 : Converter.CastToInt(row["FISCALYEAR"]);
            accountingPeriod = row == null ? 0 : Converter.CastToInt(row["PERIOD"]);
            return row == null ? Result.NoDataFound : Result.Success;
        }
    }
}
