// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using System;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Resources
{
    /// <summary>The accounting periods of the fiscal years (RESOURCES.ACCOUNTINGPERIOD).</summary>
    public interface IAccountingPeriodCollection : IComponent
    {
        /// <summary>
        /// The fiscal year and period whose dates hold the date; both 0 and NoDataFound when no
        /// period holds it.
        /// </summary>
        Result GetFiscalYearAndAccountPeriod(DateTime date, out int fiscalYear, out int accountingPeriod);
    }
}
