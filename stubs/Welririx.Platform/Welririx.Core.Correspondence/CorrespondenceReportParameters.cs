// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.

namespace Welririx.Core.Correspondence
{
    /// <summary>The parameters of a correspondence report: the business object it is for.</summary>
    public class CorrespondenceReportParameters
    {
        public int CallerPrimaryBusinessObjectPrimaryKey { get; set; }
        public string CallerPrimaryBusinessObjectMoniker { get; set; }
    }
}
