using System;
using Welririx.Core;
using Welririx.Resources;

namespace Welririx.Billing.BatchProcesses.JournalsRun
{
    /// <summary>
    /// Interface design for designation Fiscal services
    /// </summary>
    public interface IFiscalService
    {
        /// <summary>
        /// Maps a transaction date to its fiscal year and period, both returned through out
        /// parameters.
        /// </summary>
        void GetYearAndPeriodForTranDate(DateTime date, out int year, out int period);
    }
}
