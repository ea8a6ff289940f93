// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Resources.RateTable
{
    /// <summary>A calculation detail row (RESOURCES_RATETABLE.CALCULATIONDETAIL); names the table for the SQL builders.</summary>
    public interface ICalculationDetail
    {

    }
}
