/*
 * Caches budget-number components by code for one service instance and loads each code through the
 * supplied user the first time it is requested. A double-checked lock makes concurrent callers
 * asking for the same missing code load it once. When a code is not found or the load throws, the
 * out parameter is null and nothing is cached, so a later call tries again. The caller can detect
 * failure only by the null value, because the error result is not returned.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Welririx.Core.AccessControl;
using Welririx.Resources;
using Welririx.Core;

namespace Welririx.Billing.BatchProcesses.JournalsRun
{
  public class BudgetNumberService : IBudgetNumberService
  {
    public BudgetNumberService(IAccessUser clonedUser)
    {
      _user = clonedUser;
    }

    public void GetBudgetNumberForCode(string budgetNumberCode, out IBudgetNumber budgetNumber)
    {
      Result result = Result.Success;

      budgetNumber = null;

      try
      {
        // The first check avoids the lock when the code is already cached. The second check is
        // needed because another thread may have added the code while this one waited.
        if(_budgetNumbers.ContainsKey(budgetNumberCode)== false)
        {
          lock(this._budgetNumbers)
          {
            if(_budgetNumbers.ContainsKey(budgetNumberCode) == false)
            {
              budgetNumber = ServerApplication.NewReadOnlyComponent<IBudgetNumber> (_user);
              // The component is loaded with the trimmed code, but it is cached under the
              // untrimmed code, so "A1 " and "A1" become separate entries.
              budgetNumber.Code = budgetNumberCode.Trim();
              result = budgetNumber.LoadByID();
              result.Assert();
              // Only found numbers are cached.
              if( result.IsSuccess && result.IsNoDataFound == false)
              {
                _budgetNumbers.Add(budgetNumberCode, budgetNumber);
                return;
              }
              else
              {
                budgetNumber = null;
                
                result += new Result(7346996L,
                                     ResultSeverity.Error,
                                     "CreateJournalsTask: ProcessJournalTransaction - " +
                                     "GetBudgetNumberForCode failed for BudgetNumberCode -'" +
                                     budgetNumberCode.ToString() +
                                     "'");
                return;
              }
            }
          }
        }

        budgetNumber = _budgetNumbers[budgetNumberCode];
      }
      catch(Exception ex)
      {
        budgetNumber = null;
        result += new Result(7346996L,
                             ResultSeverity.Error,
                             "CreateJournalsTask: ProcessJournalTransaction - " +
                             "GetBudgetNumberForCode failed for BudgetNumberCode -'" +
                             budgetNumberCode.ToString() +
                             "'",
                             ex);
      }
    }
    
    #region PRIVATE Section
       
    private IAccessUser _user;
    /// <summary>
    /// Add through IDictionary throws on a duplicate key, which is why the check under the lock
    /// matters.
    /// </summary>
    private IDictionary<string, IBudgetNumber> _budgetNumbers = new ConcurrentDictionary<string, IBudgetNumber>();
   
    #endregion
  }
}
