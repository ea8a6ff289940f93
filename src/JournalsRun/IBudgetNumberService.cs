/*
 * Looks up a budget number by its code and returns it through an out parameter.
 */
using Welririx.Core;
using Welririx.Resources;

namespace Welririx.Billing.BatchProcesses.JournalsRun
{
    public interface IBudgetNumberService
    {
    	void GetBudgetNumberForCode(string budgetNumberCode, out IBudgetNumber budgetNumber);
    }
}
