// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>A coded setup a run filters by (billing cycle, account group, subgroup); blank for none.</summary>
    public class CodeReference
    {
        public string Code { get; set; } = string.Empty;
    }
}
