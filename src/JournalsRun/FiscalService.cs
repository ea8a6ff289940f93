/*
 * Maps a transaction date to its fiscal year and accounting period and caches the pair per exact
 * DateTime value, so the same day with different times is looked up separately. A double-checked
 * lock makes one thread do the lookup for a new date. Dates with no period throw and are not
 * cached.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Welririx.Core.AccessControl;
using Welririx.Core;
using Welririx.Resources;

namespace Welririx.Billing.BatchProcesses.JournalsRun
{
  public class FiscalService : IFiscalService
  {
    private IAccessUser _user;
    private IDictionary<DateTime, int[]> _periods = new ConcurrentDictionary<DateTime, int[]>(); 

    public FiscalService( IAccessUser clonedUser)
    {
      _user = clonedUser;
    }

    public void GetYearAndPeriodForTranDate(DateTime date, out int fiscalYear, out int accountingPeriod)
    {
      IAccountingPeriodCollection periodCollection;
      int[] values;

      if(_periods.ContainsKey(date) == false)
      {
        lock(this._periods)
        {
          if(_periods.ContainsKey(date) == false)
          {
            periodCollection = ServerApplication.NewComponent<IAccountingPeriodCollection>(_user);
            periodCollection.GetFiscalYearAndAccountPeriod(date, out fiscalYear, out accountingPeriod).Assert();
            // A year or period of zero or less is treated as no period found.
            if(fiscalYear > 0 && accountingPeriod > 0)
            {
              // Index 0 holds the fiscal year and index 1 holds the accounting period.
              values = new int[2];
              values[0] = fiscalYear;
              values[1] = accountingPeriod;
              _periods.Add(date, values);
              return;
            }
            else
            {
              throw new ApplicationException(string.Format("No fiscal period was found for date {0}", date));
            }
          }
        }
      }

      fiscalYear = _periods[date][0];
      accountingPeriod = _periods[date][1];
    }
  }
}
