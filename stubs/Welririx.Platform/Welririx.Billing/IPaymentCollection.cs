// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>The payments of one payment batch, loaded a page at a time.</summary>
    public interface IPaymentCollection : IComponent
    {
        int StartRecord { get; set; }
        int MaxRecords { get; set; }
        bool AutoPage { get; set; }
        int Count { get; }
        int LoadPage(int startRecord, int maxRecords);
        int GetTotalCount();
    }
}
