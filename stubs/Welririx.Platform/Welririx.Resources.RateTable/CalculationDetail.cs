// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Resources.RateTable
{
    /// <summary>One line of a charge's calculation.</summary>
    public class CalculationDetail
    {
        public string Description { get; set; }
        public decimal Amount { get; set; }
    }
}
