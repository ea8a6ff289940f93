// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
namespace Welririx.Core
{
    /// <summary>The parameters of a scheduled correspondence item (serialised to XML).</summary>
    public class CorrespondenceReportParameters
    {
        public bool IsBatchRun { get; set; }
        public string CallerPrimaryBusinessObjectMoniker { get; set; }
        public int CallerPrimaryBusinessObjectPrimaryKey { get; set; }
        public int MilestoneKey { get; set; }
        public string MilestoneEntryReason { get; set; }
        public int AccountKey { get; set; }
        public int ContactKey { get; set; }
        public string EmailTo { get; set; }
    }
}
