// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Resources
{
    /// <summary>A general-ledger budget number (RESOURCES.BUDGETNUMBER).</summary>
    public interface IBudgetNumber : IComponent
    {
        int BudgetNumberKey { get; }
        string Code { get; set; }

        /// <summary>Loads the budget number of Code; NoDataFound when there is none.</summary>
        Result LoadByID();
    }
}
