// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Billing
{
    /// <summary>A delinquency milestone, by key (1 = none).</summary>
    public class MilestoneReference
    {
        public int MilestoneKey { get; set; } = 1;
    }
}
