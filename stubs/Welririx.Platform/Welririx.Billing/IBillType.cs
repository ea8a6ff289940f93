// Part of the stand-in for the missing billing platform that the batch processes of src/ run on.
using Welririx.Core;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>A bill type (BILLING.BILLTYPE) and its penalty rules.</summary>
    public interface IBillType : IComponent
    {
        int BillTypeKey { get; set; }
        string BillType { get; }
        decimal MinChargeAmount { get; }
        decimal BillMinimum { get; }
        decimal BillMaximum { get; }
        bool IsPenalizeEntireBill { get; }
        bool IsPenalizeAll { get; }
        bool IsPenaltyAged { get; }
        bool IsPenaltyPenalized { get; }
        IBatchProcessExceptionCollection UserExceptionList { get; set; }
        Result LoadByKey();
    }
}
