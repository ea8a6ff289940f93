// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.AccessControl;

namespace Welririx.Resources.RateTable
{
    /// <summary>One table calculation of a rate-table charge (RESOURCES_RATETABLE.CALCULATIONTABLE).</summary>
    public interface ICalculationTable
    {
        long CalculationTableKey { get; set; }
        string FormulaName { get; }
        int UsageDays { get; }
        decimal MaximumCharge { get; }
        bool MaximumUsed { get; }
        string FormulaInput { get; }
        decimal MinimumCharge { get; }
        int CycleDays { get; }
        int UseForProrating { get; }
        string FormulaOutput { get; }
        bool Prorated { get; }
        IAccessUser UserInfo { get; }
        bool MinimumUsed { get; }
        bool FormulaUsed { get; }
        bool FormulaLast { get; }
        IRateTableSetup RateTable { get; }
        bool UseOverage { get; }
    }
}
